// Stand-in for the Israeli Tax Authority's open API (not the real service), for tests and tries on
// this machine. For both environments, /shaam/production and /shaam/tsandbox, it serves:
// - the sign-in page and the person signing in: authorize answers a registered client with a
//   redirect to its redirect address, carrying a new code;
// - the long-term token service: codes and refresh tokens traded for new token pairs;
// - invoice approval: checks the invoice and answers with an error list or a new number.
// The registered clients (client ID and secret) of each environment are read from clients.json.
// Start: dotnet TaxAuthorityStub.dll <port> [access token lifetime in seconds, default 600]
// It listens on 127.0.0.1 only.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

int port = int.Parse(args[0]);
int accessTokenSeconds = args.Length > 1 ? int.Parse(args[1]) : 600;
var clients = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "clients.json")))!;

var state = new object();
var codes = new Dictionary<string, (string Env, string Client)>();
var refreshTokens = new Dictionary<string, (string Env, string Client, string Access)>();
var accessTokens = new Dictionary<string, (string Env, DateTime Expiry)>();
long approvals = 0;

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapGet("/shaam/{env}/longtimetoken/oauth2/authorize", (string env, string? client_id, string? redirect_uri) =>
{
    if (client_id == null || !clients.TryGetValue(env, out var registered) || !registered.ContainsKey(client_id))
        return Error(400, "invalid_client", "The client is not registered.");
    if (string.IsNullOrWhiteSpace(redirect_uri))
        return Error(400, "invalid_request", "redirect_uri is missing.");
    string code = NewToken();
    lock (state)
        codes[code] = (env, client_id);
    return Results.Redirect(redirect_uri.TrimEnd('/') + "/?code=" + code);
});

app.MapPost("/shaam/{env}/longtimetoken/oauth2/token", async (string env, HttpRequest request) =>
{
    string? client = AuthenticatedClient(env, request.Headers.Authorization.ToString());
    if (client == null)
        return Error(401, "invalid_client", "Client authentication failed.");
    if (!request.HasFormContentType)
        return Error(400, "invalid_request", "A form body is expected.");
    var form = await request.ReadFormAsync();
    string grantType = form["grant_type"].ToString();
    lock (state)
    {
        if (grantType == "authorization_code")
        {
            if (!codes.Remove(form["code"].ToString(), out var owner) || owner != (env, client))
                return Error(400, "invalid_grant", "The authorization code is unknown or used.");
        }
        else if (grantType == "refresh_token")
        {
            string refreshToken = form["refresh_token"].ToString();
            if (!refreshTokens.TryGetValue(refreshToken, out var pair) || pair.Env != env || pair.Client != client)
                return Error(400, "invalid_grant", "The refresh token is unknown or retired.");
            refreshTokens.Remove(refreshToken);
            accessTokens.Remove(pair.Access);
        }
        else
            return Error(400, "unsupported_grant_type", "grant_type must be authorization_code or refresh_token.");

        string accessToken = NewToken(), newRefreshToken = NewToken();
        accessTokens[accessToken] = (env, DateTime.UtcNow.AddSeconds(accessTokenSeconds));
        refreshTokens[newRefreshToken] = (env, client, accessToken);
        return Results.Json(new
        {
            token_type = "Bearer", access_token = accessToken, expires_in = accessTokenSeconds, scope = "scope",
            consented_on = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), refresh_token = newRefreshToken,
            refresh_token_expires_in = 31536000
        });
    }
});

app.MapPost("/shaam/{env}/Invoices/v1/Approval", async (string env, HttpRequest request) =>
{
    string authorization = request.Headers.Authorization.ToString();
    bool live;
    lock (state)
        live = authorization.StartsWith("Bearer ") && accessTokens.TryGetValue(authorization.Substring(7), out var token)
            && token.Env == env && token.Expiry > DateTime.UtcNow;
    if (!live)
        return Results.Json(new { httpCode = "401", httpMessage = "Unauthorized", moreInformation = "No live access token." }, statusCode: 401);

    Invoice? invoice = null;
    try
    {
        invoice = await request.ReadFromJsonAsync<Invoice>();
    }
    catch (Exception)
    {
    }
    if (invoice == null || !DateTime.TryParseExact(invoice.Invoice_Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out DateTime invoiceDate))
        return Results.Json(new { httpCode = "422", httpMessage = "Unprocessable Entity", moreInformation = "The body is not an invoice." }, statusCode: 422);

    var errors = new List<object>();
    void Check(bool failed, int code, string message, string param)
    {
        if (failed)
            errors.Add(new { code, message, param, location = "validation" });
    }
    Check(!CheckDigitValid(invoice.Vat_Number), 431, "The VAT number is not valid.", "Vat_Number");
    Check(!CheckDigitValid(invoice.Customer_VAT_Number), 432, "The customer VAT number is not valid.", "Customer_VAT_Number");
    Check(!new[] { 305, 310, 320, 330, 332 }.Contains(invoice.Invoice_Type), 433, "The invoice type is not valid.", "Invoice_Type");
    Check(invoiceDate > DateTime.Today.AddMonths(1), 435, "The invoice date is more than a month ahead.", "Invoice_Date");
    Check(invoice.Payment_Amount_Including_VAT != invoice.Payment_Amount + invoice.VAT_Amount, 438,
        "The total including VAT is not the amount plus VAT.", "Payment_Amount_Including_VAT");
    Check(invoice.Payment_Amount == 0, 439, "The invoice amount cannot be zero.", "Payment_Amount");
    if (errors.Count > 0)
        return Results.Json(new { Status = 200, Message = new { errors }, Confirmation_Number = 0 });

    string confirmationNumber = $"{DateTime.Now:yyyyMMddHHmmss}{Interlocked.Increment(ref approvals):D4}";
    return Results.Json(new { Status = 200, Message = "Invoice approved", Confirmation_Number = confirmationNumber });
});

app.Run();

static IResult Error(int status, string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: status);

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

// "Basic base64(clientID:secret)" of a client registered in that environment, else null.
string? AuthenticatedClient(string env, string authorization)
{
    if (!authorization.StartsWith("Basic ") || !clients.TryGetValue(env, out var registered))
        return null;
    string[] credentials;
    try
    {
        credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2);
    }
    catch (FormatException)
    {
        return null;
    }
    return credentials.Length == 2 && registered.TryGetValue(credentials[0], out var secret) && secret == credentials[1]
        ? credentials[0] : null;
}

// Israeli ID/VAT number check digit: nine digits weighted 1,2,1,2..., two-digit products summed
// as their digits, the total a multiple of ten.
static bool CheckDigitValid(int number)
{
    string digits = number.ToString("D9");
    int sum = 0;
    for (int i = 0; i < digits.Length; i++)
    {
        int product = (digits[i] - '0') * (i % 2 + 1);
        sum += product > 9 ? product - 9 : product;
    }
    return number > 0 && digits.Length == 9 && sum % 10 == 0;
}

class Invoice
{
    public int Vat_Number { get; set; }
    public int Customer_VAT_Number { get; set; }
    public int Invoice_Type { get; set; }
    public string Invoice_Date { get; set; } = "";
    public decimal Payment_Amount { get; set; }
    public decimal VAT_Amount { get; set; }
    public decimal Payment_Amount_Including_VAT { get; set; }
}
