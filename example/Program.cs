// A short example of a caller: it plays the host program, hands the library a host storage and a
// host logging of its own, signs in through the stand-in server and makes each VAT call once.
//   dotnet run --project example -- <stand-in address> <vrn> <from> <to> <return file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Pegasus.HMRCRest;
using Pegasus.HMRCRestInterfaces;

namespace Example
{
    // Keeps the tokens in memory; a host program would keep them in its own storage.
    public class MemoryHostStorage : IHostStorage
    {
        private readonly List<PersistableToken> _tokens = new List<PersistableToken>();

        public IToken GetToken(string identity, string usage, bool forSandbox)
        {
            return _tokens.FirstOrDefault(t => t.Identity == identity && t.Usage == usage && t.ForSandbox == forSandbox);
        }

        public void SaveToken(PersistableToken token)
        {
            DeleteToken(token.Identity, token.Usage, token.ForSandbox);
            _tokens.Add(token);
        }

        public bool DeleteToken(string identity, string usage, bool forSandbox)
        {
            return _tokens.RemoveAll(t => t.Identity == identity && t.Usage == usage && t.ForSandbox == forSandbox) > 0;
        }

        public IEnumerable<IToken> ListTokens(string identity, string usage, bool forSandbox)
        {
            return _tokens.Where(t => t.Identity == identity && t.Usage == usage && t.ForSandbox == forSandbox).ToList();
        }
    }

    public class ConsoleHostLogging : IHostLogging
    {
        public void LogInfo(string area, string text)
        {
            Console.WriteLine($"  [info] {area}: {text}");
        }

        public void LogError(string area, string text, string detail)
        {
            Console.WriteLine($"  [error] {area}: {text} {detail}");
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = args[0].TrimEnd('/'), vrn = args[1], from = args[2], to = args[3];
            string vatReturn = File.ReadAllText(args[4]);

            var apiControl = new ApiControl();
            apiControl.SetOverride("BaseAddress", address + "/");
            apiControl.SetOverride("BaseForAzure", address);
            apiControl.SetOverride("check", "standin-check");
            apiControl.SetOverride("Application", "Desktop");

            var storage = new MemoryHostStorage();
            var logging = new ConsoleHostLogging();
            var authentication = new Authentication(storage, logging, apiControl);
            var vat = new MtdVat(storage, logging, apiControl);
            string state = Guid.NewGuid().ToString("N"), security = Guid.NewGuid().ToString("N");

            var url = Print("GetAuthenticationUrl", authentication.GetAuthenticationUrl("MtdVat", state, security));
            using (var browser = new HttpClient())
            {
                // Stands in for the user opening the URL in a browser and signing in.
                Console.WriteLine("Browser: " + browser.GetStringAsync(url.Message).Result);
            }
            Print("FetchToken", authentication.FetchToken("example", "MtdVat", state, security));

            Print("GetObligations", vat.GetObligations("example", vrn, from, to, null));
            Print("SubmitReturn", vat.SubmitReturn("example", vrn, vatReturn));
            Print("GetReturn", vat.GetReturn("example", vrn, (string)JObject.Parse(vatReturn)["periodKey"]));
            Print("GetLiabilities", vat.GetLiabilities("example", vrn, from, to));
            Print("GetPayments", vat.GetPayments("example", vrn, from, to));
        }

        private static IResult Print(string call, IResult result)
        {
            Console.WriteLine($"{call}: {result.ResponseType} {result.ResponseCode} {result.Message}");
            return result;
        }
    }
}
