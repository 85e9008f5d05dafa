using System.Collections.Generic;
using ShopUI.Shared;

namespace ShopUI.Client.Services;

/// <summary>
/// Read-only shop list fed by server broadcasts, separate from the
/// admin panel state. Any player can read it; nothing here sends edits.
/// </summary>
public static class PublicState
{
    public static List<MerchantDto> Merchants { get; } = new();

    public static void Reset()
    {
        Merchants.Clear();
    }

    /// <summary>
    /// Replaces the whole list rather than merging by id, and null leaves it empty. Entries without
    /// an Id are dropped. Each copy keeps only id, name, position and placement.
    /// </summary>
    public static void Merge(List<MerchantDto>? incoming)
    {
        Merchants.Clear();
        if (incoming == null)
        {
            return;
        }

        foreach (var m in incoming)
        {
            if (m == null || string.IsNullOrEmpty(m.Id))
            {
                continue;
            }

            Merchants.Add(new MerchantDto
            {
                Id = m.Id,
                Name = m.Name,
                X = m.X,
                Y = m.Y,
                Z = m.Z,
                Placed = m.Placed
            });
        }
    }
}
