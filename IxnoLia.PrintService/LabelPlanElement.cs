/*
 * Describes positioned label elements for JSON: a base record holds position and size in
 * millimetres, rotation and clipping, and a "kind" property selects the text or image subtype.
 */
using System.Text.Json.Serialization;

namespace IxnoLia.PrintService;

/// <summary>
/// Elements typed as this base serialize with "kind" set to "text" or "image", and deserializing
/// reads it back to choose the concrete record.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(LabelPlanTextElement), "text")]
[JsonDerivedType(typeof(LabelPlanImageElement), "image")]
public abstract record LabelPlanElement(
    string SourceId,
    decimal XMm,
    decimal YMm,
    decimal WidthMm,
    decimal HeightMm,
    decimal Rotation,
    LabelClip Clip,
    bool Clipped);

/// <summary>
/// Shared parameters pass to the base constructor, so they fill the inherited properties and are
/// not declared again.
/// </summary>
public sealed record LabelPlanTextElement(
    string SourceId,
    string Field,
    string Text,
    decimal XMm,
    decimal YMm,
    decimal WidthMm,
    decimal HeightMm,
    decimal Rotation,
    LabelClip Clip,
    bool Clipped,
    string FontFamily,
    decimal FontPt,
    bool Bold,
    bool Italic,
    bool Underline,
    string HorizontalAlign,
    string VerticalAlign,
    int MaxLines,
    decimal LineSpacingMm,
    bool Ellipsized,
    string FrameStyle,
    decimal FrameWidthMm,
    decimal FramePaddingMm)
    : LabelPlanElement(SourceId, XMm, YMm, WidthMm, HeightMm, Rotation, Clip, Clipped);
