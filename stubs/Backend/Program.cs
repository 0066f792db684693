// Stand-in for the app's backend, which can't be reached from here: an in-memory minimal API on loopback with
// the endpoints the app calls. Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
// [--seed FILE]. The OTP that a real backend sends by SMS, and each stored report, are written to the console.
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), JsonSerializerOptions.Web)!;
var partners = seed.Partners;
var users = seed.Users;
var reviews = new List<Review>();
var reports = new List<Report>();
var otps = new Dictionary<string, string>();
var gate = new object();

double? Rating(int partnerId)
{
    var rates = reviews.Where(r => r.Partner_ID == partnerId).Select(r => r.Rate).ToList();
    return rates.Count == 0 ? null : rates.Average();
}

app.MapGet("/api/PartnersAddress/GetallPartnersPincode", () =>
    new { data = partners.Select(p => new { p.PartnerId, p.District, p.Area, p.Pincode }) });

app.MapGet("/api/Partners/GetAllPartners", () =>
{
    lock (gate)
        return new
        {
            data = partners.Select(p => new
            {
                p.PartnerId, PartnerName = $"{p.FirstName} {p.LastName}", Ratings = Rating(p.PartnerId), p.District, p.Area,
                p.ImageName, p.LicenseType, p.ContactNumber, p.LeadCount, p.CreatedAt
            }).ToList()
        };
});

app.MapGet("/api/Partners/profile/{id:int}", (int id) =>
    partners.FirstOrDefault(p => p.PartnerId == id) is { } p
        ? Results.Ok(new
        {
            success = true,
            data = new { partner_Id = p.PartnerId, p.ImageName, p.FirstName, p.LastName, p.District, p.Area, p.Experience, p.LicenseType, p.ContactNumber }
        })
        : Results.NotFound(new { success = false }));

app.MapGet("/api/Users/GetUsers", () =>
{
    lock (gate)
        return new { data = users.ToList() };
});

app.MapPost("/api/Login/send-otp", (string? countryCode, string? mobileNo) =>
{
    if (mobileNo is not { Length: 10 } || !mobileNo.All(char.IsAsciiDigit))
        return Results.BadRequest(new { message = "Enter a 10-digit mobile number" });
    var otp = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    lock (gate) otps[mobileNo] = otp;
    Console.WriteLine($"OTP for {countryCode} {mobileNo}: {otp}");
    return Results.Ok(new { message = "OTP sent" });
});

app.MapPost("/api/Login/validate-otp", (OtpCheck check) =>
{
    lock (gate)
    {
        if (check.MobileNo == null || !otps.TryGetValue(check.MobileNo, out var otp) || otp != check.Otp)
            return Results.BadRequest(new { message = "Invalid OTP" });
        otps.Remove(check.MobileNo);
        if (check.IsRegistration && users.All(u => u.MobileNo != check.MobileNo))
            users.Add(new User(users.Select(u => u.UserId).DefaultIfEmpty().Max() + 1, check.Name ?? "", check.MobileNo, check.Location ?? "", "Active"));
        return Results.Ok(new { message = "OTP verified" });
    }
});

app.MapGet("/api/User_Contribution/Contribution", (int userId) =>
{
    lock (gate)
        return new
        {
            data = reviews.Where(r => r.UserID == userId).Select(r => new
            {
                ratings = r.Rate, reviews = r.Comments, partners.First(p => p.PartnerId == r.Partner_ID).ImageName,
                createdAt = r.CreatedAt.ToString("yyyy-MM-ddTHH:mm:ss")
            }).ToList()
        };
});

app.MapPost("/api/User_Contribution/NewContribution", (Review review) =>
{
    lock (gate)
    {
        if (users.All(u => u.UserId != review.UserID) || partners.All(p => p.PartnerId != review.Partner_ID))
            return Results.BadRequest(new { message = "Unknown user or partner" });
        if (reviews.Any(r => r.UserID == review.UserID && r.Partner_ID == review.Partner_ID))
            return Results.Conflict(new { message = "Review already submitted" });
        reviews.Add(review with { CreatedAt = DateTime.Now });
        return Results.Ok(new { message = "Review saved" });
    }
});

app.MapPost("/api/Report/InsertReport", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string[] fields = ["userId", "partnerId", "title", "reportMessage", "reportedName", "reportDate", "reportedBy"];
    if (fields.Any(f => string.IsNullOrWhiteSpace(form[f])))
        return Results.BadRequest(new { message = "Missing field" });
    var file = form.Files["ImageFile"];
    var report = new Report(int.Parse(form["userId"]!), int.Parse(form["partnerId"]!), form["title"]!, form["reportMessage"]!,
        form["reportedBy"]!, file?.FileName, file?.Length ?? 0);
    lock (gate) reports.Add(report);
    Console.WriteLine($"Report stored: {report}");
    return Results.Ok(new { message = "Report saved" });
});

app.Run();

record Partner(int PartnerId, string FirstName, string LastName, string District, string Area, string Pincode, string ImageName,
    string LicenseType, string Experience, string ContactNumber, int LeadCount, string CreatedAt);
record User(int UserId, string UserName, string MobileNo, string Location, string IsStatus);
record Seed(List<Partner> Partners, List<User> Users);
record OtpCheck(bool IsRegistration, string? Name, string? CountryCode, string? MobileNo, string? Otp, string? Location);
record Review(int UserID, int Partner_ID, double Rate, string? Comments, DateTime CreatedAt);
record Report(int UserId, int PartnerId, string Title, string Message, string ReportedBy, string? FileName, long FileSize);
