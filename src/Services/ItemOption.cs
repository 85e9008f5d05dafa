/*
 * Catalog entry pairing a prefab GUID with its name and list label.
 */
namespace ShopUI.Client.Services;

public class ItemOption
{
    public int Guid;
    public string Name;
    public string Display;

    public override string ToString() => Display ?? Name ?? Guid.ToString();
}
