/*
 * Holds the public merchant list sent by the server. Merge replaces the whole list rather than
 * adding to it. It skips null entries and entries without an Id, and copies only the id, name,
 * position and placed flag into new objects.
 */
using System.Collections.Generic;
using ShopUI.Shared;

namespace ShopUI.Client.Services;

// Public merchant data received from the server; lookups against it are purely local.
public static class PublicState
{
    public static List<MerchantDto> Merchants { get; } = new();

    public static void Reset() => Merchants.Clear();

    public static void Merge(List<MerchantDto> incoming)
    {
        Merchants.Clear();
        if (incoming == null) return;
        foreach (var m in incoming)
        {
            if (m == null || string.IsNullOrEmpty(m.Id)) continue;
            Merchants.Add(new MerchantDto
            {
                Id = m.Id,
                Name = m.Name,
                X = m.X,
                Y = m.Y,
                Z = m.Z,
                Placed = m.Placed,
            });
        }
    }
}
