/*
 * The program's name and version for reports and the diagnostics text.
 */
namespace JalreRel.Core;

public static class Brand
{
    public const string Name = "DC2 Inventory Connector";
    public const string Version = ConnectorEngine.Version;
}
