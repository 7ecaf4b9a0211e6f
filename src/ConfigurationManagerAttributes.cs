/// <summary>
/// Display hints that a configuration-manager plug-in reads from each setting's description tags:
/// the name shown for the setting and its place in the list (higher comes first).
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public string DispName;
    public int? Order;
}
