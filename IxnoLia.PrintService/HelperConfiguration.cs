using System.Text.Json;

namespace IxnoLia.PrintService;

/// <summary>Physical label stock: size, printer resolution and orientation.</summary>
public sealed record PrintGeometry(decimal WidthMm, decimal HeightMm, int Dpi, bool Landscape)
{
    public void Validate()
    {
        if (WidthMm is < 10m or > 300m || HeightMm is < 10m or > 300m)
            throw new ArgumentException("label_size_invalid");
        if (Dpi is < 100 or > 1200)
            throw new ArgumentException("dpi_invalid");
    }
}

/// <summary>Helper settings kept in the data directory.</summary>
public sealed record HelperConfiguration(
    string PipeName,
    string TemplateId,
    bool AllowLiveEvents,
    string? PendingTestJobId = null,
    string? LogoDataUrl = null)
{
    public static HelperConfiguration Default { get; } = new(
        "IxnoLia.LiveV2.Helper." + Environment.UserName, "system-basic-v1", false);
}

/// <summary>The printer chosen during setup, with its label stock.</summary>
public sealed record LocalPrintConfiguration(
    string QueueName,
    string StableId,
    string? DriverName,
    string? PortName,
    PrintGeometry Geometry);

public sealed class HelperConfigurationStore(string dataDirectory)
{
    public string Path => System.IO.Path.Combine(dataDirectory, "helper-configuration.json");

    public HelperConfiguration Load()
    {
        if (!File.Exists(Path)) return HelperConfiguration.Default;
        HelperConfiguration? value;
        try { value = JsonSerializer.Deserialize<HelperConfiguration>(File.ReadAllText(Path), JsonDefaults.Options); }
        catch (JsonException exception) { throw new InvalidDataException("helper_configuration_invalid", exception); }
        if (value is null || string.IsNullOrWhiteSpace(value.PipeName) || string.IsNullOrWhiteSpace(value.TemplateId))
            throw new InvalidDataException("helper_configuration_invalid");
        return value;
    }

    public void Save(HelperConfiguration value)
    {
        Directory.CreateDirectory(dataDirectory);
        NativeBridgeConfigurationStore.WriteAtomically(Path, JsonSerializer.Serialize(value, JsonDefaults.Options));
    }
}

public sealed class LocalPrintConfigurationStore(string dataDirectory)
{
    public string Path => System.IO.Path.Combine(dataDirectory, "printer-configuration.json");

    public LocalPrintConfiguration? Load()
    {
        if (!File.Exists(Path)) return null;
        var value = JsonSerializer.Deserialize<LocalPrintConfiguration>(File.ReadAllText(Path), JsonDefaults.Options);
        if (value?.Geometry is null || string.IsNullOrWhiteSpace(value.QueueName) || string.IsNullOrWhiteSpace(value.StableId))
            throw new InvalidDataException("printer_configuration_invalid");
        try { value.Geometry.Validate(); }
        catch (ArgumentException exception) { throw new InvalidDataException("printer_configuration_invalid", exception); }
        return value;
    }

    public void Save(LocalPrintConfiguration value)
    {
        Directory.CreateDirectory(dataDirectory);
        NativeBridgeConfigurationStore.WriteAtomically(Path, JsonSerializer.Serialize(value, JsonDefaults.Options));
    }
}
