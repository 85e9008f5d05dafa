/*
 * These tests check the plug-in's link to the game. They cover which client world Core binds to
 * and how chat lines with the protocol marker are hidden from chat and turned into state. They
 * also cover how requests wait for a world and how payloads too big for one chat message cross in
 * parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ProjectM;
using ShopUI.Client;
using ShopUI.Client.Net;
using ShopUI.Client.Patches;
using ShopUI.Client.Services;
using ShopUI.Shared;
using StandIn;
using Unity.Entities;
using Xunit;

namespace ShopUI.Tests;

public class BridgeTests : PluginTest
{
    [Fact]
    public void Core_binds_to_the_ready_world_follows_a_new_one_and_resets_when_it_closes()
    {
        // The merchant is placed before joining, so the public list the client receives includes
        // it and a nameplate for m1 is shown.
        Game.Server.Merchants.Add(new MerchantDto { Id = "m1", Name = "Ann", Placed = true });
        JoinAsAdmin();
        OpenWindow();
        Assert.True(Core.Initialized);
        Assert.Same(Game.World, Core.Client);
        Assert.True(AdminAuth.Granted);
        Assert.Single(ShopUiState.Merchants);
        Assert.Single(PublicState.Merchants);
        Assert.True(Shown("ShopUI.NamePlate.m1"));

        // A second world whose GameDataManager reports ready; one Update lets the plug-in notice
        // it, rebind and drop admin rights.
        var other = new World("Client_1");
        other.CreateSystemManaged<GameDataManager>().GameDataInitialized = true;
        other.Update();
        Assert.Contains("client world changed - rebinding", Log);
        Assert.Same(other, Core.Client);
        Assert.False(AdminAuth.Granted);
        other.Dispose();

        // Once the other world is gone, one frame brings the binding back to the game's world.
        Game.Frame();
        Assert.Same(Game.World, Core.Client);
        // Leaving resets Core and empties both merchant lists, which also removes the nameplate.
        Game.Leave();
        Game.Frame();
        Assert.False(Core.Initialized);
        Assert.Null(Core.Client);
        Assert.Empty(ShopUiState.Merchants);
        Assert.Empty(PublicState.Merchants);
        Assert.False(Shown("ShopUI.NamePlate.m1"));
    }

    [Fact]
    public void Marked_chat_lines_are_hidden_and_handed_on_while_other_lines_stay()
    {
        Load();
        Game.Join();
        Game.Frame();
        // Text before the marker, such as a sender prefix, is dropped.
        foreach (string part in Protocol.Split(new Payload { Type = "toast", Message = "from the server" }))
            Game.ServerSays("Server: " + part);
        // A line without the marker must reach the chat window unchanged.
        Game.ServerSays("hello all");
        // Many frames are played so the periodic chat patch alive line has been written.
        Game.Frames(1200);

        Assert.Equal("from the server", ShopUiState.LastMessage);
        // ClientChatSystem prints every chat event it finds, so the missing line shows the marked
        // parts never reached it.
        Assert.DoesNotContain("[chat] Server:", Log);
        Assert.Contains("[chat] hello all", Log);
        Assert.Contains("[ShopUI] chat patch alive: frames=", Log);
    }

    [Fact]
    public void Requests_wait_for_the_world_and_reset_drops_what_is_pending()
    {
        Load();
        // With no world yet the request has to wait; three frames later the server still has seen
        // nothing.
        BridgeClient.Send(new Payload { Type = "publicstate" });
        Game.Frames(3);
        Assert.Empty(Game.Server.Requests);

        Game.Join();
        Game.Frames(3);
        Assert.Contains("publicstate", Game.Server.Requests);

        // Reload is queued and the game is left before any frame runs. The server logs each
        // request type before any rights check, so its absence means the reset dropped it.
        BridgeClient.Send(new Payload { Type = "reload" });
        Game.Leave();
        Game.Join();
        Game.Frames(3);
        Assert.DoesNotContain("reload", Game.Server.Requests);
    }

    [Fact]
    public void A_payload_larger_than_one_chat_message_crosses_whole_both_ways()
    {
        JoinAsAdmin();
        // Cyrillic names take two UTF-8 bytes per letter, so byte size and character count differ.
        for (int i = 0; i < 6; i++)
            ShopUiState.UpsertLocal(new MerchantDto
            {
                Id = "m" + i,
                Name = "Торговец номер " + i,
                Offers = Enumerable.Range(1, 8).Select(o => new OfferDto { Output = 100 + o, OutputAmount = o, Input = 200 + o, InputAmount = 2, Stock = 50 }).ToList(),
            });
        // More than three parts shows the apply payload really is split over several chat
        // messages.
        Assert.True(Protocol.Split(new Payload { Type = "apply", Merchants = ShopUiState.Merchants }).Count > 3);
        ShopUiState.ApplyAll();
        Game.Frames(4);

        // ShopServer.Upsert copies each name and, since the lists are not empty, the offers.
        Assert.Equal(ShopUiState.Merchants.Select(m => m.Name), Game.Server.Merchants.Select(m => m.Name));
        Assert.All(Game.Server.Merchants, m => Assert.Equal(8, m.Offers.Count));
        // The server's state answer came back whole and replaced the (no longer dirty) rows.
        Assert.Equal("Торговец номер 5", ShopUiState.Merchants[5].Name);
        Assert.Equal(208, ShopUiState.Merchants[5].Offers[7].Input);
    }

    [Fact]
    public void Chat_parts_fit_a_message_and_join_back_whole_in_any_order()
    {
        // Cyrillic letters and an emoji make the UTF-8 byte count of each part differ from its
        // length, and the check is on bytes.
        string text = string.Concat(Enumerable.Repeat("Щит 🛡 и меч; ", 200));
        var parts = Protocol.Split(text);
        Assert.True(parts.Count > 1);
        Assert.All(parts, p => Assert.True(Encoding.UTF8.GetByteCount(p) <= Protocol.MaxMessageBytes));

        // Parts of two messages, interleaved and out of order.
        var joiner = new Protocol.Joiner();
        var lines = Enumerable.Reverse(parts).ToList();
        // The second message fits one part, so it is joined at once, before the long text
        // completes with its last part.
        lines.Insert(1, Protocol.Split("second message")[0]);
        var joined = lines.Select(joiner.Add).Where(j => j != null).ToList();
        Assert.Equal(new[] { "second message", text }, joined);

        // Marked lines whose header is missing or malformed throw FormatException.
        Assert.Throws<FormatException>(() => joiner.Add("[[SHOPUI]]no header"));
        Assert.Throws<FormatException>(() => joiner.Add("[[SHOPUI]]ab:3/2:x"));
    }
}
