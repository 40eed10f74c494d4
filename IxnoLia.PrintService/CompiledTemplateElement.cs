using System.Text.Json.Serialization;

namespace IxnoLia.PrintService;

/// <summary>
/// Base of every element of a compiled template. In a template JSON document the
/// "kind" property selects the concrete element type.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(CompiledTextElement), "text")]
[JsonDerivedType(typeof(CompiledImageElement), "image")]
public abstract record CompiledTemplateElement(
    string Id,
    decimal XMm,
    decimal YMm,
    decimal WidthMm,
    decimal HeightMm,
    decimal Rotation);
