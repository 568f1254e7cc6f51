// Builds the stand-in server: HMRC's sign-in and the token relay (SignIn) and HMRC's VAT API
// (VatApi) on one address.
namespace StandIn;

public static class StandInServer
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var signIn = new SignIn();
        signIn.Map(app);
        new VatApi(signIn, app.Configuration["payments"]).Map(app);
        return app;
    }
}
