// Stand-in for the app's server, the barrier cameras and the bank's payment page: the data read
// from seed.json and the in-memory records built from it. Times in the seed are relative to the
// server's start (hours or days, negative = in the past), so a seeded claim stays "active" or
// "waiting" whenever the stand-in is started.
using System.Text.Json.Serialization;

namespace RalriVel.StandIn;

/// <summary>Same numbers as the app's ClaimSubtype (sent as a number).</summary>
public enum ClaimSubtype : byte { Pin = 0, CarNumber = 1, AnyCar = 2, Person = 4, PinAndComment = 5 }

/// <summary>Same numbers and names as the app's AutopaymentTypes.</summary>
public enum AutopaymentTypes { NotUsed = 0, Main = 1, Reserve = 2 }

internal sealed class Seed
{
    public List<SeedClient> Clients { get; set; } = [];
    public int AccessTokenLifetimeSeconds { get; set; } = 300;
    public int CodeLifetimeSeconds { get; set; } = 300;
    public List<SeedPhone> Phones { get; set; } = [];
    public List<SeedAddress> Addresses { get; set; } = [];
    public List<SeedContract> Contracts { get; set; } = [];
    public List<SeedClaim> Claims { get; set; } = [];
    public List<SeedNotification> Notifications { get; set; } = [];
}

internal sealed class SeedClient
{
    public string Id { get; set; } = "";
    public string Secret { get; set; } = "";
}

internal sealed class SeedPhone
{
    public string Phone { get; set; } = "";
    /// <summary>"sms" (6-digit code) or "call" (the code is the last 4 digits of the caller's number).</summary>
    public string CodeBy { get; set; } = "sms";
    public List<int> Addresses { get; set; } = [];
    /// <summary>Addresses a test has hidden from this phone (stand-in only).</summary>
    [JsonIgnore] public HashSet<int> Hidden { get; } = [];
}

internal sealed class SeedAddress
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Notification { get; set; }
    public bool ClaimEnablePin { get; set; }
    public bool ClaimEnableCarNumber { get; set; }
    public bool ClaimEnablePinAndComment { get; set; }
    public int? ContractId { get; set; }
    /// <summary>A new claim starts this many minutes after it is created.</summary>
    public int ClaimDelayMinutes { get; set; }
    public List<SeedBarrier> Barriers { get; set; } = [];
}

internal sealed class SeedBarrier
{
    public int Id { get; set; }
    public int Number { get; set; }
    public string? GroupName { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Offline barriers answer 503 on open; crossopen still works.</summary>
    public bool Offline { get; set; }
    /// <summary>Slow barriers hold open until the client gives up (or two minutes, then 504); crossopen answers at once.</summary>
    public bool Slow { get; set; }
    public List<SeedCamera> Cameras { get; set; } = [];
    /// <summary>Removed by a test (stand-in only): left out of the addresses and not openable.</summary>
    [JsonIgnore] public bool Removed { get; set; }
}

internal sealed class SeedCamera
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Login { get; set; } = "";
    /// <summary>Plain password, checked by the camera stand-in.</summary>
    public string Password { get; set; } = "";
    /// <summary>The password as the app receives it, encrypted once at start so the address JSON stays byte-identical.</summary>
    [JsonIgnore] public string EncryptedPassword { get; set; } = "";
}

internal sealed class SeedContract
{
    public int Id { get; set; }
    public int ResidentId { get; set; }
    public string Number { get; set; } = "";
    public decimal Balance { get; set; }
    public decimal Bonuses { get; set; }
    public decimal Cost { get; set; }
    public string? PayerName { get; set; }
    public string? ContractInfo { get; set; }
    public string? ContractInfo2 { get; set; }
    public string? ContractInfo3 { get; set; }
    public double? PaymentExpiresDays { get; set; }
    public double? PaymentPromiseDays { get; set; }
    public double? StartProvideDays { get; set; }
    public int? OfferId { get; set; }
    public string? OfferText { get; set; }
    public List<CardBinding> Cards { get; set; } = [];
}

/// <summary>Seed form and wire form are the same (the app's CardBindingDTO).</summary>
internal sealed class CardBinding
{
    public string CardBindingId { get; set; } = "";
    public string MaskedPan { get; set; } = "";
    public string ExpiryDate { get; set; } = "";
    public AutopaymentTypes Autopayment { get; set; }
}

internal sealed class SeedClaim
{
    public int Id { get; set; }
    public string Phone { get; set; } = "";
    public int AddressId { get; set; }
    public ClaimSubtype Subtype { get; set; }
    public string Pin { get; set; } = "";
    public string? Notes { get; set; }
    public bool Cancelled { get; set; }
    public double CreatedHours { get; set; }
    public double BeginHours { get; set; }
    public double ValidityHours { get; set; }
    public double? EndHours { get; set; }
}

internal sealed class SeedNotification
{
    public int Id { get; set; }
    public string Phone { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public bool HighPriority { get; set; }
    public double Hours { get; set; }
}

/// <summary>A claim as the app's Claim model reads it.</summary>
internal sealed class Claim
{
    public int Id { get; set; }
    public int AddressId { get; set; }
    public DateTime BeginTime { get; set; }
    public DateTime? EndTime { get; set; }
    public DateTime Created { get; set; }
    public DateTime Validity { get; set; }
    public string Pin { get; set; } = "";
    public ClaimSubtype Subtype { get; set; }
    public bool Cancelled { get; set; }
    public string? AddressName { get; set; }
    public string? Notes { get; set; }
    [JsonIgnore] public string Phone { get; set; } = "";
}

/// <summary>A notification as the app's FCMLog model reads it.</summary>
internal sealed class Notification
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public bool HighPriority { get; set; }
    public DateTime Created { get; set; }
    [JsonIgnore] public string Phone { get; set; } = "";
}

/// <summary>A payment order made by CreatePayment; paid only by the stand-in-only pay call.</summary>
internal sealed class Order
{
    public string OrderId { get; set; } = "";
    public string BankInvoiceId { get; set; } = "";
    public string Phone { get; set; } = "";
    public int ContractId { get; set; }
    public int Amount { get; set; }
    public bool SaveBindings { get; set; }
    public string? App { get; set; }
    /// <summary>0 = registered, not paid; 2 = paid.</summary>
    public int OrderState { get; set; }
    public DateTime Created { get; set; }
}

/// <summary>One open or crossopen call, as GET /standin/opens lists it.</summary>
internal sealed record OpenRecord(int BarrierId, string Path, string Phone, int Status, string Time);
