// Stand-in for the app's server, the barrier cameras and the bank's payment page: the in-memory
// state (seeded from seed.json) and every rule the answers are computed by. One lock guards it all.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalriVel.Extensions;

namespace RalriVel.StandIn;

internal sealed class ServerState
{
    readonly object _lock = new();
    readonly Seed _seed;
    readonly Dictionary<string, SeedPhone> _phones;
    readonly Dictionary<int, SeedAddress> _addresses;
    readonly Dictionary<int, SeedContract> _contracts;
    readonly List<Claim> _claims;
    readonly List<Notification> _notifications;
    readonly Dictionary<string, (string Code, DateTime Expires)> _codes = [];
    readonly Dictionary<string, (string Phone, DateTime Expires)> _accessTokens = [];
    readonly Dictionary<string, string> _refreshTokens = [];
    readonly Dictionary<string, Order> _orders = [];
    readonly Dictionary<string, string> _fcmTokens = [];
    readonly Dictionary<string, string> _fcmOldTokens = [];
    readonly List<OpenRecord> _opens = [];
    readonly HashSet<string> _blocked = [];
    long _frame;

    public DateTime Start { get; }
    public int TokenLifetimeSeconds { get; }

    ServerState(Seed seed, int? tokenLifetime)
    {
        _seed = seed;
        Start = DateTime.UtcNow;
        Start = Start.AddTicks(-(Start.Ticks % TimeSpan.TicksPerSecond));
        TokenLifetimeSeconds = tokenLifetime ?? seed.AccessTokenLifetimeSeconds;
        _phones = seed.Phones.ToDictionary(p => p.Phone);
        _addresses = seed.Addresses.ToDictionary(a => a.Id);
        _contracts = seed.Contracts.ToDictionary(c => c.Id);
        foreach (var cam in seed.Addresses.SelectMany(a => a.Barriers).SelectMany(b => b.Cameras))
            cam.EncryptedPassword = cam.Password.Encrypt();
        _claims = seed.Claims.Select(c => new Claim
        {
            Id = c.Id, Phone = c.Phone, AddressId = c.AddressId, Subtype = c.Subtype, Pin = c.Pin, Notes = c.Notes,
            Cancelled = c.Cancelled, AddressName = _addresses.GetValueOrDefault(c.AddressId)?.Name,
            Created = Start.AddHours(c.CreatedHours), BeginTime = Start.AddHours(c.BeginHours),
            Validity = Start.AddHours(c.ValidityHours), EndTime = c.EndHours is double e ? Start.AddHours(e) : null,
        }).ToList();
        _notifications = seed.Notifications.Select(n => new Notification
        {
            Id = n.Id, Phone = n.Phone, Title = n.Title, Body = n.Body, HighPriority = n.HighPriority,
            Created = Start.AddHours(n.Hours),
        }).ToList();
    }

    public static ServerState Load(string seedPath, int? tokenLifetime)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            Converters = { new JsonStringEnumConverter() },
        };
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), options)
            ?? throw new InvalidDataException("empty seed: " + seedPath);
        return new ServerState(seed, tokenLifetime);
    }

    static DateTime Now()
    {
        var now = DateTime.UtcNow;   // whole milliseconds, as the JSON carries them
        return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond));
    }
    static string Random6() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // ---------- sign in ----------

    public bool IsClient(string? id, string? secret) => _seed.Clients.Any(c => c.Id == id && c.Secret == secret);

    /// <summary>Makes a fresh code for a known phone. Returns the Send-Code-Transport value ("sms" or a caller number), or null for an unknown phone.</summary>
    public (string Transport, string Code)? SendCode(string phone)
    {
        if (!_phones.TryGetValue(phone, out var p)) return null;
        string transport, code;
        if (p.CodeBy == "call")
        {
            var n = RandomNumberGenerator.GetInt32(0, 10_000_000).ToString("D7");
            transport = $"+7 495 {n[..3]}-{n[3..5]}-{n[5..]}";
            code = n[3..];
        }
        else
        {
            transport = "sms";
            code = Random6();
        }
        lock (_lock) _codes[phone] = (code, DateTime.UtcNow.AddSeconds(_seed.CodeLifetimeSeconds));
        return (transport, code);
    }

    public string? LastCode(string phone)
    {
        lock (_lock) return _codes.TryGetValue(phone, out var c) ? c.Code : null;
    }

    /// <summary>Checks the code (one use); returns a token pair, or the error text for invalid_grant.</summary>
    public (Token? Token, string? Error) SignIn(string phone, string code)
    {
        lock (_lock)
        {
            if (!_phones.ContainsKey(phone)) return (null, "Номер телефона не зарегистрирован");
            if (!_codes.TryGetValue(phone, out var c)) return (null, "Код не запрашивался, запросите новый код");
            if (c.Expires < DateTime.UtcNow) { _codes.Remove(phone); return (null, "Срок действия кода истёк, запросите новый код"); }
            if (c.Code != code) return (null, "Неверный код");
            _codes.Remove(phone);
            return (Issue(phone), null);
        }
    }

    public Token? Refresh(string refreshToken)
    {
        lock (_lock)
        {
            if (!_refreshTokens.Remove(refreshToken, out var phone)) return null;
            return Issue(phone);
        }
    }

    Token Issue(string phone)
    {
        var token = new Token(NewToken(), NewToken(), Now().AddSeconds(TokenLifetimeSeconds));
        _accessTokens[token.access_token] = (phone, token.expires);
        _refreshTokens[token.refresh_token] = phone;
        return token;
    }

    /// <summary>The phone a live access token belongs to, or null (unknown or expired).</summary>
    /// <summary>The phone of a live access token; a blocked phone's tokens are refused too.</summary>
    public string? PhoneOf(string accessToken)
    {
        lock (_lock)
            return _accessTokens.TryGetValue(accessToken, out var t) && t.Expires > DateTime.UtcNow && !_blocked.Contains(t.Phone) ? t.Phone : null;
    }

    public bool SetBlocked(string phone, bool blocked)
    {
        lock (_lock)
        {
            if (!_phones.ContainsKey(phone)) return false;
            if (blocked) _blocked.Add(phone); else _blocked.Remove(phone);
            return true;
        }
    }

    // ---------- addresses and barriers ----------

    /// <summary>The phone's visible addresses, in seed order.</summary>
    public List<SeedAddress> AddressesOf(string phone)
    {
        lock (_lock)
            return _phones.TryGetValue(phone, out var p)
                ? p.Addresses.Where(id => !p.Hidden.Contains(id) && _addresses.ContainsKey(id)).Select(id => _addresses[id]).ToList()
                : [];
    }

    SeedAddress? AddressOf(string phone, int addressId) => AddressesOf(phone).FirstOrDefault(a => a.Id == addressId);

    public bool SetHidden(string phone, int addressId, bool hidden)
    {
        lock (_lock)
        {
            if (!_phones.TryGetValue(phone, out var p) || !p.Addresses.Contains(addressId)) return false;
            if (hidden) p.Hidden.Add(addressId); else p.Hidden.Remove(addressId);
            return true;
        }
    }

    public bool SetRemoved(int barrierId, bool removed)
    {
        lock (_lock)
        {
            var b = _seed.Addresses.SelectMany(a => a.Barriers).FirstOrDefault(b => b.Id == barrierId);
            if (b is null) return false;
            b.Removed = removed;
            return true;
        }
    }

    /// <summary>Opens a barrier of the phone's addresses: 200, 404 (not the phone's or removed), 503 (offline) or 504 (slow), the last two for open only.</summary>
    public int Open(string phone, int barrierId, bool cross)
    {
        var barrier = AddressesOf(phone).SelectMany(a => a.Barriers).FirstOrDefault(b => b.Id == barrierId && !b.Removed);
        int status = barrier is null ? 404 : barrier.Offline && !cross ? 503 : barrier.Slow && !cross ? 504 : 200;
        lock (_lock) _opens.Add(new OpenRecord(barrierId, cross ? "crossopen" : "open", phone, status, DateTime.UtcNow.ToString("O")));
        return status;
    }

    public List<OpenRecord> Opens()
    {
        lock (_lock) return [.. _opens];
    }

    // ---------- cameras ----------

    public SeedCamera? Camera(int id) =>
        _seed.Addresses.SelectMany(a => a.Barriers).SelectMany(b => b.Cameras).FirstOrDefault(c => c.Id == id);

    public long NextFrame() => Interlocked.Increment(ref _frame);

    // ---------- claims ----------

    public List<Claim> ClaimsOf(string phone)
    {
        lock (_lock) return _claims.Where(c => c.Phone == phone).OrderBy(c => c.Id).ToList();
    }

    /// <summary>Creates a claim: (claim, null), or (null, 404) for an address not the phone's, or (null, error text) for a bad request.</summary>
    public (Claim? Claim, string? Error) CreateClaim(string phone, int addressId, ClaimSubtype subtype, string? pin, string? comment)
    {
        var address = AddressOf(phone, addressId);
        if (address is null) return (null, "404");
        bool allowed = subtype switch
        {
            ClaimSubtype.Pin => address.ClaimEnablePin,
            ClaimSubtype.PinAndComment => address.ClaimEnablePinAndComment,
            ClaimSubtype.CarNumber => address.ClaimEnableCarNumber,
            _ => false,
        };
        if (!allowed) return (null, "Этот вид заявки недоступен для адреса");
        if (subtype == ClaimSubtype.CarNumber && string.IsNullOrWhiteSpace(pin)) return (null, "Не указан номер автомобиля");
        if (subtype == ClaimSubtype.PinAndComment && string.IsNullOrWhiteSpace(comment)) return (null, "Не указан комментарий");
        var now = Now();
        lock (_lock)
        {
            var claim = new Claim
            {
                Id = _claims.Count == 0 ? 1 : _claims.Max(c => c.Id) + 1,
                Phone = phone,
                AddressId = addressId,
                AddressName = address.Name,
                Subtype = subtype,
                Pin = subtype == ClaimSubtype.CarNumber ? pin!.Trim() : Random6(),
                Notes = string.IsNullOrWhiteSpace(comment) ? null : comment,
                Created = now,
                BeginTime = now.AddMinutes(address.ClaimDelayMinutes),
                Validity = now.AddMinutes(address.ClaimDelayMinutes).AddHours(24),
            };
            _claims.Add(claim);
            return (claim, null);
        }
    }

    public Claim? CancelClaim(string phone, int id)
    {
        lock (_lock)
        {
            var claim = _claims.FirstOrDefault(c => c.Id == id && c.Phone == phone);
            if (claim is not null && !claim.Cancelled)
            {
                claim.Cancelled = true;
                claim.EndTime = Now();
            }
            return claim;
        }
    }

    // ---------- finance ----------

    /// <summary>The contract behind one of the phone's addresses (null: not the phone's, or no contract).</summary>
    public SeedContract? ContractOfAddress(string phone, int addressId) =>
        AddressOf(phone, addressId)?.ContractId is int id ? _contracts.GetValueOrDefault(id) : null;

    IEnumerable<SeedContract> ContractsOf(string phone) =>
        AddressesOf(phone).Select(a => a.ContractId is int id ? _contracts.GetValueOrDefault(id) : null).OfType<SeedContract>().Distinct();

    public object BalanceInfo(SeedContract c)
    {
        DateTime? Days(double? d) => d is double v ? Start.AddDays(v) : null;
        lock (_lock)
            return new
            {
                c.ResidentId, c.Balance, c.Bonuses, c.Cost,
                ContractId = c.Id, ContractNumber = c.Number,
                PaymentExpires = Days(c.PaymentExpiresDays), PaymentPromise = Days(c.PaymentPromiseDays),
                c.OfferId, c.OfferText,
                RecommendedAmount = Math.Max(0, c.Cost - c.Balance),   // what clears the debt and pays the next month
                c.PayerName,
                c.ContractInfo, c.ContractInfo2, c.ContractInfo3,
                StartProvide = Days(c.StartProvideDays),
                CardBindings = c.Cards.ToList(),
            };
    }

    public Order? CreateOrder(string phone, int contractId, int amount, bool saveBindings, string? app)
    {
        var contract = ContractsOf(phone).FirstOrDefault(c => c.Id == contractId);
        if (contract is null) return null;
        var order = new Order
        {
            OrderId = Guid.NewGuid().ToString(), BankInvoiceId = Guid.NewGuid().ToString("N"),
            Phone = phone, ContractId = contractId, Amount = amount, SaveBindings = saveBindings, App = app, Created = Now(),
        };
        lock (_lock) _orders[order.OrderId] = order;
        return order;
    }

    public int ResidentOf(int contractId) => _contracts[contractId].ResidentId;

    public Order? FindOrder(string orderId, string? phone = null)
    {
        lock (_lock)
            return _orders.TryGetValue(orderId, out var o) && (phone is null || o.Phone == phone) ? o : null;
    }

    public List<Order> Orders()
    {
        lock (_lock) return [.. _orders.Values.OrderBy(o => o.Created)];
    }

    /// <summary>The bank pays the order (stand-in only): the contract's balance grows, and a card is bound if asked.</summary>
    public Order? Pay(string orderId)
    {
        lock (_lock)
        {
            if (!_orders.TryGetValue(orderId, out var order)) return null;
            if (order.OrderState == 2) return order;
            order.OrderState = 2;
            var contract = _contracts[order.ContractId];
            contract.Balance += order.Amount / 100m;
            // The bound card is not the one used to pay: its last four digits are random and its
            // expiry is always three years from now, unlike a real binding, which records the card
            // that paid.
            if (order.SaveBindings)
                contract.Cards.Add(new CardBinding
                {
                    CardBindingId = $"cb-{order.BankInvoiceId[..8]}",
                    MaskedPan = $"220220******{RandomNumberGenerator.GetInt32(0, 10_000):D4}",
                    ExpiryDate = $"{DateTime.UtcNow.Year + 3}{DateTime.UtcNow.Month:D2}",
                    Autopayment = contract.Cards.Any(c => c.Autopayment == AutopaymentTypes.Main) ? AutopaymentTypes.NotUsed : AutopaymentTypes.Main,
                });
            return order;
        }
    }

    /// <summary>Sets a card's autopayment state (null deletes the card); returns the contract's new card list, or null when the card is not the phone's.</summary>
    public List<CardBinding>? SetBindingState(string phone, string cardBindingId, AutopaymentTypes? state)
    {
        lock (_lock)
        {
            var contract = ContractsOf(phone).FirstOrDefault(c => c.Cards.Any(b => b.CardBindingId == cardBindingId));
            if (contract is null) return null;
            var card = contract.Cards.First(b => b.CardBindingId == cardBindingId);
            if (state is null)
                contract.Cards.Remove(card);
            else
            {
                if (state == AutopaymentTypes.Main)
                    foreach (var other in contract.Cards.Where(b => b.Autopayment == AutopaymentTypes.Main))
                        other.Autopayment = AutopaymentTypes.Reserve;
                card.Autopayment = state.Value;
            }
            return [.. contract.Cards];
        }
    }

    public bool AcceptOffer(string phone, int residentId, int offerId)
    {
        lock (_lock)
        {
            var contract = ContractsOf(phone).FirstOrDefault(c => c.ResidentId == residentId && c.OfferId == offerId);
            if (contract is null) return false;
            contract.OfferId = null;
            contract.OfferText = null;
            return true;
        }
    }

    // ---------- notifications ----------

    public List<Notification> SyncNotifications(string phone, string token, string oldToken)
    {
        lock (_lock)
        {
            _fcmTokens[phone] = token;
            _fcmOldTokens[phone] = oldToken;
            return _notifications.Where(n => n.Phone == phone).OrderBy(n => n.Id).ToList();
        }
    }

    public string? FcmToken(string phone)
    {
        lock (_lock) return _fcmTokens.GetValueOrDefault(phone);
    }

    /// <summary>The old token the phone's last sync sent (empty when none).</summary>
    public string? FcmOldToken(string phone)
    {
        lock (_lock) return _fcmOldTokens.GetValueOrDefault(phone);
    }

    /// <summary>A new notification for a phone (stand-in only), as the server would log it before pushing it.</summary>
    public Notification? AddNotification(string phone, string title, string body, bool high)
    {
        if (!_phones.ContainsKey(phone)) return null;
        lock (_lock)
        {
            var n = new Notification
            {
                Id = _notifications.Count == 0 ? 1 : _notifications.Max(x => x.Id) + 1,
                Phone = phone, Title = title, Body = body, HighPriority = high, Created = Now(),
            };
            _notifications.Add(n);
            return n;
        }
    }
}

/// <summary>The token answer, named as the app's UserToken reads it.</summary>
internal sealed record Token(string access_token, string refresh_token, DateTime expires);
