namespace ShopUI.Client.Services;

public class ItemOption
{
    public int Guid;
    public string? Name;
    public string? Display;

    public override string ToString()
    {
        // List text comes from Display, else Name, else the bare guid.
        return Display ?? Name ?? Guid.ToString();
    }
}
