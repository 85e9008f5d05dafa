/*
 * Merges a server merchant list into the panel's list. The result follows the server's list by id
 * and in the server's order, except that a row isDirty marks keeps the client's own copy: its
 * edits are not saved yet. A dirty row the server does not list yet (a new merchant whose save is
 * still on its way) stays at the end.
 */
using System;
using System.Collections.Generic;
using ShopUI.Shared;

namespace ShopUI.Client.Services;

public static class StateMerge
{
    public static void Merge(List<MerchantDto> target, List<MerchantDto> incoming, Func<string, bool> isDirty)
    {
        var local = new Dictionary<string, MerchantDto>();
        foreach (var m in target)
            if (m != null && !string.IsNullOrEmpty(m.Id)) local[m.Id] = m;

        target.Clear();
        foreach (var m in incoming ?? new List<MerchantDto>())
        {
            if (m == null || string.IsNullOrEmpty(m.Id)) continue;
            target.Add(isDirty(m.Id) && local.Remove(m.Id, out var mine) ? mine : m);
        }

        foreach (var m in local.Values)
            if (isDirty(m.Id)) target.Add(m);
    }
}
