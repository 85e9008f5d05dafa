// Stand-in for the mod's server half, which is not in this repository: merchants kept in memory,
// an admin list the caller sets, and an answer computed from each request a client sends over
// chat. Admin rights follow the game's rule: a user on the admin list gains them by asking
// (adminauth) and loses them with deauthadmin. Every answer carries the server's version and a
// rising revision; changes are also published as the public merchant list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ShopUI.Shared;
using UnityEngine;

namespace StandIn;

public class ShopServer
{
    private readonly HashSet<string> _authed = new();
    private readonly Protocol.Joiner _joiner = new();
    private int _revision;

    public List<MerchantDto> Merchants { get; } = new();
    public HashSet<string> Admins { get; } = new();
    // The type of each request received, in order.
    public List<string> Requests { get; } = new();

    // major.minor.build of the shared half this server was built with.
    public string Version
    {
        get
        {
            var v = typeof(Payload).Assembly.GetName().Version;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    // A chat line from a user standing at the given position; returns the chat lines to send back.
    // Lines without the marker are ordinary chat and get no answer.
    public List<string> Receive(string user, Vector3 position, string line)
    {
        var answers = new List<string>();
        int marker = line.IndexOf(Protocol.Marker, StringComparison.Ordinal);
        if (marker < 0) return answers;
        string json = _joiner.Add(line.Substring(marker));
        if (json == null) return answers;
        foreach (var payload in Answer(user, position, JsonSerializer.Deserialize<Payload>(json, Protocol.Json)))
        {
            payload.Revision = ++_revision;
            payload.ServerVersion = Version;
            answers.AddRange(Protocol.Split(payload));
        }
        return answers;
    }

    private List<Payload> Answer(string user, Vector3 at, Payload request)
    {
        Requests.Add(request.Type);
        switch (request.Type)
        {
            case "role":
                return [new Payload { Type = "role", AdminGranted = _authed.Contains(user) }];
            case "adminauth":
                if (!Admins.Contains(user))
                    return [new Payload { Type = "denied", AdminGranted = false, Message = "You are not on the admin list." }];
                _authed.Add(user);
                return [new Payload { Type = "toast", AdminGranted = true, Message = "Admin rights granted." }];
            case "deauthadmin":
                _authed.Remove(user);
                return [new Payload { Type = "toast", AdminGranted = false, Message = "Admin rights removed." }];
            case "publicstate":
                return [Public()];
        }

        if (!_authed.Contains(user))
            return [new Payload { Type = "denied", AdminGranted = false, Message = "Admin rights are required." }];

        var merchant = Merchants.FirstOrDefault(m => m.Id == (request.MerchantId ?? request.Merchant?.Id));
        switch (request.Type)
        {
            case "sync":
            case "reload":
                return [State()];
            case "open":
                var open = State();
                open.OpenPanel = true;
                return [open];
            case "upsert":
                Upsert(request.Merchant);
                break;
            case "apply":
                var incoming = request.Merchants ?? new List<MerchantDto>();
                Merchants.RemoveAll(m => incoming.All(i => i.Id != m.Id));
                foreach (var m in incoming) Upsert(m);
                break;
            case "delete":
                Merchants.RemoveAll(m => m.Id == request.MerchantId);
                break;
            case "place":
                merchant ??= Upsert(request.Merchant);
                if (merchant == null) return [new Payload { Type = "toast", Message = "No such merchant." }];
                (merchant.X, merchant.Y, merchant.Z, merchant.Placed) = (at.x, at.y, at.z, true);
                break;
            case "despawn":
                if (merchant != null) merchant.Placed = false;
                break;
            case "deleteall":
                Merchants.ForEach(m => m.Placed = false);
                break;
            default:
                return [new Payload { Type = "toast", Message = $"Unknown request: {request.Type}" }];
        }
        return [State(), Public()];
    }

    // Takes the client's settings; where the merchant stands stays the server's own record.
    private MerchantDto Upsert(MerchantDto incoming)
    {
        if (incoming == null || string.IsNullOrEmpty(incoming.Id)) return null;
        var merchant = Merchants.FirstOrDefault(m => m.Id == incoming.Id);
        if (merchant == null)
        {
            merchant = new MerchantDto { Id = incoming.Id, Offers = new List<OfferDto>() };
            Merchants.Add(merchant);
        }
        merchant.Name = incoming.Name;
        merchant.TraderPrefab = incoming.TraderPrefab;
        merchant.Roam = incoming.Roam;
        merchant.RestockMinutes = incoming.RestockMinutes;
        // An empty list replaces the offers only when the client says it cleared them.
        if (incoming.Offers != null && (incoming.Offers.Count > 0 || incoming.ClearOffers))
            merchant.Offers = incoming.Offers;
        return merchant;
    }

    private Payload State() => new() { Type = "state", Merchants = Merchants };

    private Payload Public() => new()
    {
        Type = "public",
        Merchants = Merchants.Select(m => new MerchantDto { Id = m.Id, Name = m.Name, X = m.X, Y = m.Y, Z = m.Z, Placed = m.Placed }).ToList(),
    };
}
