// Stand-in for the app's server, the barrier cameras and the bank's payment page: the web program.
// Every answer is computed from the request and the in-memory state seeded from seed.json.
// Paths and formats follow the app's WebService, RequestProvider and models; /standin/* paths
// exist only here, for tests and people to play the parts the app does not see (the SMS, the bank).
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalriVel.StandIn;

public static class StandInServer
{
    /// <summary>As the app reads JSON: PascalCase model names, Russian text unescaped, enums as numbers, dates as "/Date(ms)/".</summary>
    static readonly JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = null,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new MsDateConverter() },
    };

    /// <summary>
    /// Builds the stand-in (not started). Listens on 127.0.0.1: the address from --urls, else the
    /// port from --port N, else RALRIVEL_SERVER_PORT, else 5080. RALRIVEL_TOKEN_LIFETIME (seconds)
    /// overrides the seed's access token lifetime.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.UseUrls(Arg(args, "--urls") ?? $"http://127.0.0.1:{Arg(args, "--port") ?? Environment.GetEnvironmentVariable("RALRIVEL_SERVER_PORT") ?? "5080"}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        int? lifetime = int.TryParse(Environment.GetEnvironmentVariable("RALRIVEL_TOKEN_LIFETIME"), out var s) ? s : null;
        var state = ServerState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"), lifetime);
        MapTokens(app, state);
        MapMobile(app.MapGroup("/mobile1"), state);
        MapCameras(app, state);
        MapBank(app, state);
        MapStandIn(app.MapGroup("/standin"), state);
        return app;
    }

    static string? Arg(string[] args, string name)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == name && i + 1 < args.Length) return args[i + 1];
            if (args[i].StartsWith(name + "=")) return args[i][(name.Length + 1)..];
        }
        return null;
    }

    // ---------- /oauth/token ----------

    static void MapTokens(WebApplication app, ServerState state)
    {
        app.MapPost("/oauth/token", async (HttpContext ctx) =>
        {
            var (client, secret) = Basic(ctx.Request);
            if (!state.IsClient(client, secret))
                return Error("invalid_clientId", "Версия приложения устарела, обновите приложение");
            var form = await Form(ctx.Request);
            switch (form["grant_type"].ToString())
            {
                case "sms":
                    string phone = form["phone_number"].ToString();
                    if (state.SendCode(phone) is not { } sent)
                        return Error("invalid_grant", "Номер телефона не зарегистрирован");
                    var (transport, code) = sent;
                    Console.WriteLine(transport == "sms"
                        ? $"[stand-in SMS] {phone}: код {code}"
                        : $"[stand-in call] {phone}: звонок с номера {transport}, код {code}");
                    ctx.Response.Headers["Send-Code-Transport"] = transport;
                    return Results.Ok();
                case "password":
                    var (token, error) = state.SignIn(form["username"].ToString(), form["password"].ToString());
                    return token is null ? Error("invalid_grant", error!) : Json(token);
                case "refresh_token":
                    return state.Refresh(form["refresh_token"].ToString()) is Token t
                        ? Json(t) : Error("invalid_grant", "Сеанс завершён, войдите заново");
                default:
                    return Error("unsupported_grant_type", "Неизвестный вид запроса");
            }
        });
    }

    // ---------- /mobile1 (Bearer token) ----------

    static string PhoneOf(HttpContext ctx) => (string)ctx.Items["phone"]!;

    static void MapMobile(RouteGroupBuilder api, ServerState state)
    {
        api.AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            var phone = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? state.PhoneOf(header[7..].Trim()) : null;
            if (phone is null) return Results.StatusCode(401);
            context.HttpContext.Items["phone"] = phone;
            return await next(context);
        });

        api.MapGet("/barrier/addresses", (HttpContext ctx) =>
        {
            string baseUrl = BaseUrl(ctx.Request);
            return Json(state.AddressesOf(PhoneOf(ctx)).Select(a => new
            {
                a.Id,
                Address = a.Name,
                a.Notification,
                a.ClaimEnablePin,
                a.ClaimEnableCarNumber,
                a.ClaimEnablePinAndComment,
                EnableContracts = a.ContractId is not null,
                Barriers = a.Barriers.Where(b => !b.Removed).Select(b => new
                {
                    b.Id,
                    b.Number,
                    b.GroupName,
                    b.Name,
                    Cameras = b.Cameras.Select(c => new { c.Id, c.Name, Host = $"{baseUrl}/camera/{c.Id}", c.Login, Password = c.EncryptedPassword }),
                }),
            }));
        });
        api.MapPost("/barrier/open/{id:int}", async (HttpContext ctx, int id) =>
        {
            int status = state.Open(PhoneOf(ctx), id, cross: false);
            if (status == 504)
                await Task.WhenAny(Task.Delay(TimeSpan.FromMinutes(2), ctx.RequestAborted));
            return Results.StatusCode(status);
        });
        api.MapPost("/barrier/crossopen/{id:int}", (HttpContext ctx, int id) => Results.StatusCode(state.Open(PhoneOf(ctx), id, cross: true)));

        api.MapGet("/claim/Claims", (HttpContext ctx) => Json(state.ClaimsOf(PhoneOf(ctx))));
        api.MapPost("/claim/Create", async (HttpContext ctx) =>
        {
            var form = await Form(ctx.Request);
            if (!int.TryParse(form["buildingId"], out var addressId) || !byte.TryParse(form["subtype"], out var subtype))
                return Error("invalid_request", "Неверные параметры заявки");
            var (claim, error) = state.CreateClaim(PhoneOf(ctx), addressId, (ClaimSubtype)subtype, form["pin"], form["comment"]);
            return claim is not null ? Json(claim) : error == "404" ? Results.NotFound() : Error("invalid_request", error!);
        });
        api.MapPost("/claim/Cancel/{id:int}", (HttpContext ctx, int id) =>
            state.CancelClaim(PhoneOf(ctx), id) is Claim c ? Json(new[] { c }) : Results.NotFound());

        api.MapGet("/finances/Balance", (HttpContext ctx, string? buildingId) =>
            int.TryParse(buildingId, out var id) && state.ContractOfAddress(PhoneOf(ctx), id) is SeedContract c
                ? Json(state.BalanceInfo(c)) : Results.NotFound());
        api.MapPost("/finances/CreatePayment", async (HttpContext ctx) =>
        {
            var form = await Form(ctx.Request);
            if (!int.TryParse(form["contractId"], out var contractId) || !int.TryParse(form["amount"], out var amount))
                return Error("invalid_request", "Неверные параметры платежа");
            if (amount <= 0)
                return Error("invalid_request", "Сумма платежа должна быть больше нуля");
            bool.TryParse(form["saveBindings"], out var save);
            if (state.CreateOrder(PhoneOf(ctx), contractId, amount, save, form["app"]) is not Order order)
                return Results.NotFound();
            return Json(new
            {
                ResidentId = state.ResidentOf(contractId),
                order.OrderId,
                FormURL = $"{BaseUrl(ctx.Request)}/bank/form/{order.OrderId}",
                SuccessURL = $"egdsmobile://paymentcheck?orderId={order.OrderId}",
                FailURL = $"egdsmobile://paymentfail?orderId={order.OrderId}",
                ReturnURL = $"egdsmobile://paymentcheck?orderId={order.OrderId}",
                order.BankInvoiceId,
            });
        });
        IResult PaymentState(HttpContext ctx, string? orderId) =>
            orderId is not null && state.FindOrder(orderId, PhoneOf(ctx)) is Order o
                ? Json(new { o.OrderId, o.OrderState }) : Results.NotFound();
        api.MapGet("/finances/PaymentCheck", PaymentState);
        api.MapGet("/finances/PaymentFail", PaymentState);
        api.MapPost("/finances/SetBindingState", async (HttpContext ctx) =>
        {
            var form = await Form(ctx.Request);
            string stateName = form["state"].ToString();
            AutopaymentTypes? newState = null;
            if (stateName != "")
            {
                if (!Enum.TryParse<AutopaymentTypes>(stateName, out var parsed) || !Enum.IsDefined(parsed))
                    return Error("invalid_request", "Неверное состояние автоплатежа");
                newState = parsed;
            }
            return state.SetBindingState(PhoneOf(ctx), form["cardBindingId"].ToString(), newState) is { } cards
                ? Json(cards) : Results.NotFound();
        });
        api.MapPost("/finances/AcceptOffer", (HttpContext ctx, string? residentId, string? offerId) =>
            int.TryParse(residentId, out var r) && int.TryParse(offerId, out var o) && state.AcceptOffer(PhoneOf(ctx), r, o)
                ? Results.Ok() : Results.NotFound());

        api.MapPost("/fcm/SyncNotifications", async (HttpContext ctx) =>
        {
            var form = await Form(ctx.Request);
            return Json(state.SyncNotifications(PhoneOf(ctx), form["fcmToken"].ToString(), form["fcmOldToken"].ToString()));
        });
    }

    // ---------- /camera/{id} (the barrier cameras) ----------

    static void MapCameras(WebApplication app, ServerState state)
    {
        // The camera, the asked size, or the answer that refuses the request.
        (SeedCamera? Camera, int Width, int Height, IResult? Refusal) Check(HttpContext ctx, int id, string? resolution)
        {
            if (state.Camera(id) is not SeedCamera cam) return (null, 0, 0, Results.NotFound());
            var (login, password) = Basic(ctx.Request);
            if (login != cam.Login || password != cam.Password)
            {
                ctx.Response.Headers.WWWAuthenticate = $"Basic realm=\"camera {id}\"";
                return (null, 0, 0, Results.StatusCode(401));
            }
            int w = 640, h = 480;
            if (resolution is not null)
            {
                var parts = resolution.Split('x');
                if (parts.Length != 2 || !int.TryParse(parts[0], out w) || !int.TryParse(parts[1], out h) || w < 8 || h < 8 || w > 1920 || h > 1080)
                    return (null, 0, 0, Results.BadRequest("resolution must be WxH, from 8x8 to 1920x1080"));
            }
            return (cam, w, h, null);
        }

        app.MapGet("/camera/{id:int}/snapshot", (HttpContext ctx, int id, string? resolution) =>
        {
            var (cam, w, h, refusal) = Check(ctx, id, resolution);
            return refusal ?? Results.Bytes(CameraFrames.Frame(cam!.Id, w, h, state.NextFrame()), "image/jpeg");
        });

        app.MapGet("/camera/{id:int}/mjpeg", async (HttpContext ctx, int id, string? resolution, string? fps) =>
        {
            var (cam, w, h, refusal) = Check(ctx, id, resolution);
            if (refusal is not null) return refusal;
            int rate = int.TryParse(fps, out var f) ? Math.Clamp(f, 0, 30) : 1;
            if (rate == 0) rate = 1;

            var stopping = app.Lifetime.ApplicationStopping;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
            ctx.Response.ContentType = "multipart/x-mixed-replace; boundary=frame";
            ctx.Response.Headers.CacheControl = "no-cache";
            var body = ctx.Response.Body;
            try
            {
                // Each frame is followed at once by the next boundary, so a reader can show it on arrival.
                await body.WriteAsync("--frame\r\n"u8.ToArray(), cts.Token);
                while (!cts.IsCancellationRequested)
                {
                    var jpeg = CameraFrames.Frame(cam!.Id, w, h, state.NextFrame());
                    await body.WriteAsync(Encoding.ASCII.GetBytes($"Content-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n"), cts.Token);
                    await body.WriteAsync(jpeg, cts.Token);
                    await body.WriteAsync("\r\n--frame\r\n"u8.ToArray(), cts.Token);
                    await body.FlushAsync(cts.Token);
                    await Task.Delay(1000 / rate, cts.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { }
            return Results.Empty;
        });
    }

    // ---------- /bank (the bank's payment page) ----------

    static void MapBank(WebApplication app, ServerState state)
    {
        app.MapGet("/bank/form/{orderId}", (string orderId) =>
        {
            if (state.FindOrder(orderId) is not Order o) return Results.NotFound();
            string id = WebUtility.HtmlEncode(o.OrderId);
            string html = $"""
                <!DOCTYPE html>
                <html lang="ru"><head><meta charset="utf-8"><title>Оплата заказа {id}</title></head>
                <body>
                <h1>Банк (заглушка): оплата</h1>
                <p>Заказ {id}, договор {o.ContractId}, сумма {o.Amount / 100m:0.00} руб.</p>
                <p>Состояние: {(o.OrderState == 2 ? "оплачен" : "не оплачен")}</p>
                <form method="post" action="/standin/orders/{id}/pay">
                  <label>Номер карты <input name="pan" value="2202 2000 0000 0000"></label>
                  <button type="submit">Оплатить</button>
                </form>
                </body></html>
                """;
            return Results.Content(html, "text/html; charset=utf-8");
        });
    }

    // ---------- /standin (stand-in only) ----------

    static void MapStandIn(RouteGroupBuilder standIn, ServerState state)
    {
        // The code the phone's owner reads from the SMS (or the caller's number).
        standIn.MapGet("/sms/{phone}", (string phone) =>
            state.LastCode(phone) is string code ? Results.Text(code) : Results.NotFound());
        standIn.MapPost("/phones/{phone}/addresses/{addressId:int}/hide", (string phone, int addressId) =>
            state.SetHidden(phone, addressId, true) ? Results.Ok() : Results.NotFound());
        standIn.MapPost("/phones/{phone}/addresses/{addressId:int}/show", (string phone, int addressId) =>
            state.SetHidden(phone, addressId, false) ? Results.Ok() : Results.NotFound());
        // A blocked phone still gets tokens, but every /mobile1 call answers 401.
        standIn.MapPost("/phones/{phone}/block", (string phone) => state.SetBlocked(phone, true) ? Results.Ok() : Results.NotFound());
        standIn.MapPost("/phones/{phone}/unblock", (string phone) => state.SetBlocked(phone, false) ? Results.Ok() : Results.NotFound());
        standIn.MapPost("/barriers/{id:int}/remove", (int id) => state.SetRemoved(id, true) ? Results.Ok() : Results.NotFound());
        standIn.MapPost("/barriers/{id:int}/restore", (int id) => state.SetRemoved(id, false) ? Results.Ok() : Results.NotFound());
        standIn.MapGet("/opens", () => Json(state.Opens()));
        standIn.MapGet("/orders", () => Json(state.Orders()));
        // Pay reads no form field, so the card number posted from the bank page is ignored and any
        // submission for a known order marks it paid, unlike a real bank payment, which charges
        // the card that was entered.
        standIn.MapPost("/orders/{orderId}/pay", (string orderId) =>
            state.Pay(orderId) is Order o ? Json(new { o.OrderId, o.OrderState }) : Results.NotFound());
        standIn.MapGet("/fcm/{phone}", (string phone) =>
            state.FcmToken(phone) is string token ? Results.Text(token) : Results.NotFound());
        standIn.MapGet("/fcm/{phone}/old", (string phone) =>
            state.FcmOldToken(phone) is string token ? Results.Text(token) : Results.NotFound());
        standIn.MapPost("/phones/{phone}/notifications", async (HttpContext ctx, string phone) =>
        {
            var form = await Form(ctx.Request);
            var n = state.AddNotification(phone, form["title"].ToString(), form["body"].ToString(), form["high"] == "true");
            return n is null ? Results.NotFound() : Json(new { n.Id, n.Title, n.Body, n.HighPriority, n.Created, CreatedTicks = n.Created.Ticks });
        });
    }

    // ---------- helpers ----------

    static IResult Json(object value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(value, Wire), "application/json; charset=utf-8", Encoding.UTF8, status);

    /// <summary>A 400 as the app's WebService.GetErrorText cuts it: compact, error_description last, ending with "}.</summary>
    static IResult Error(string error, string description) =>
        Json(new { error, error_description = description }, 400);

    static async Task<IFormCollection> Form(HttpRequest request) =>
        request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;

    static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    static (string? User, string? Password) Basic(HttpRequest request)
    {
        if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization.ToString(), out var auth)
            || !string.Equals(auth.Scheme, "Basic", StringComparison.OrdinalIgnoreCase) || auth.Parameter is null)
            return (null, null);
        try
        {
            var text = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter));
            int colon = text.IndexOf(':');
            return colon < 0 ? (text, null) : (text[..colon], text[(colon + 1)..]);
        }
        catch (FormatException) { return (null, null); }
    }

    /// <summary>Writes every DateTime (UTC) as "/Date(ms since 1970-01-01 UTC)/", the form the app's MSDateTimeJsonConverter reads.</summary>
    sealed class MsDateConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            throw new NotSupportedException();

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
            writer.WriteStringValue($"/Date({new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToUnixTimeMilliseconds()})/");
    }
}
