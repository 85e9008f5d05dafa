/*
 * The messages both halves of the mod exchange over chat. One Payload class serves every request
 * and answer; Type says which, and only the members that type needs are set.
 */
using System.Collections.Generic;

namespace ShopUI.Shared;

public class Payload
{
    public string Type { get; set; }
    public string Message { get; set; }
    public string MerchantId { get; set; }
    public MerchantDto Merchant { get; set; }
    public List<MerchantDto> Merchants { get; set; }
    // Rises with every server answer, so a client can drop answers that arrive out of order.
    public int Revision { get; set; }
    public string ServerVersion { get; set; }
    // Set on an answer that asks the client to show its panel.
    public bool? OpenPanel { get; set; }
    // The server's verdict on the sender's admin rights, where the answer carries one.
    public bool? AdminGranted { get; set; }
}

public class MerchantDto
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int TraderPrefab { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public bool Placed { get; set; }
    public bool Roam { get; set; }
    public int RestockMinutes { get; set; }
    public List<OfferDto> Offers { get; set; }
    // True when the client removed the last offer, so an empty Offers list means "no offers"
    // rather than "offers not sent".
    public bool ClearOffers { get; set; }
}

public class OfferDto
{
    public int Output { get; set; }
    public int OutputAmount { get; set; }
    public int Input { get; set; }
    public int InputAmount { get; set; }
    public int Stock { get; set; }
}
