// Stand-in for the licence server: it never issues or confirms a licence. check → 404, register → 403.
namespace RenriRia.Stubs;

public static class LicenceStub
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/licence/check.php", () => Results.Json(new { error = "Licence not found." }, statusCode: 404));
        app.MapPost("/licence/register.php", () => Results.Json(new { error = "Registration is closed on this stand-in." }, statusCode: 403));
    }
}
