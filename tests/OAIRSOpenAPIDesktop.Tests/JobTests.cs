/*
 * Runs each job of the program end to end: a test packs its parameters into one "KEY=VALUE;..."
 * string, JalnoRelFolder.Run starts the built program in a new folder against a TaxAuthority
 * process, and the test checks the status and text of Result.txt, the decrypted token file or the
 * log. All tests of the class share one TaxAuthority through IClassFixture, while each test makes
 * its own folder, so tokens held by the server outlive a test but token files do not. Sign-in runs
 * pass ATP=1 and approvals ATP=2. The statuses asserted are 0 for success, 1 for a refused
 * sign-in, 2 for bad parameters, 3 when the redirect port is taken and 5 for a refused approval.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using JalnoRel.OAIRSOpenAPIDesktop.Services;
using Xunit;

namespace OAIRSOpenAPIDesktop.Tests
{
    /// <summary>
    /// The jobs of the program, each run through the built program as its host starts it.
    /// </summary>
    public class JobTests : IClassFixture<TaxAuthority>
    {
        /// <summary>
        /// Part of the Result.txt text that the altered-secret test expects when the tax authority
        /// refuses the sign-in.
        /// </summary>
        private const string SignInRefused = "שרת רשות המיסים החזיר שגיאה";
        private readonly TaxAuthority _taxAuthority;

        public JobTests(TaxAuthority taxAuthority)
        {
            _taxAuthority = taxAuthority;
        }

        /// <summary>A valid approval request of today; "KEY=value" replaces a field, "KEY" drops it.</summary>
        private static string Approval(int companyNumber, params string[] changes)
        {
            string today = DateTime.Today.ToString("ddMMyyyy");
            // The base values pass every rule the stub server checks: BN and CSVN have valid check
            // digits, ACTA 1170 is ACPA 1000 plus ACVA 170, ACABD is not zero, and ACRD and ACCD
            // are today in ddMMyyyy.
            Dictionary<string, string> fields = new Dictionary<string, string>
            {
                ["ATP"] = "2", ["CNM"] = companyNumber.ToString(), ["BN"] = "123456782", ["CSVN"] = "987654324",
                ["ACID"] = "15", ["ACT"] = "1", ["ACRN"] = "", ["ACRD"] = today, ["ACCD"] = today, ["ACABD"] = "1000",
                ["ACPA"] = "1000", ["ACTA"] = "1170", ["ACVA"] = "170", ["ACD"] = "0"
            };
            // Each change splits at its first '=' only, so "ACRN=" sets an empty value and "BN",
            // with no '=', removes the key; Approval(7, "ACTA=1180") gives the base string with
            // ACTA=1180.
            foreach (string[] change in changes.Select(change => change.Split('=', 2)))
            {
                if (change.Length == 2)
                    fields[change[0]] = change[1];
                else
                    fields.Remove(change[0]);
            }
            return string.Join(";", fields.Select(field => field.Key + "=" + field.Value));
        }

        [Fact]
        public async Task SignIn_KeepsTheIssuedTokenPairEncryptedForTheCompany()
        {
            using JalnoRelFolder folder = new JalnoRelFolder();

            Assert.Equal(0, folder.Run("ATP=1;CNM=7", _taxAuthority).Status);

            string[] tokenFile = folder.TokenFile(7);
            Assert.Equal("7", tokenFile[0]);
            using HttpClient client = new HttpClient();
            // An empty JSON object is not an invoice, so the server answers 422; any answer but
            // 401 shows that the stored access token is live in production.
            HttpRequestMessage approval = new HttpRequestMessage(HttpMethod.Post, _taxAuthority.Address + "/shaam/production/Invoices/v1/Approval")
            {
                Content = new StringContent("{}", Encoding.UTF8, "application/json")
            };
            approval.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenFile[1]);
            Assert.NotEqual(HttpStatusCode.Unauthorized, (await client.SendAsync(approval)).StatusCode);
            HttpRequestMessage refresh = new HttpRequestMessage(HttpMethod.Post, _taxAuthority.Address + "/shaam/production/longtimetoken/oauth2/token")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = tokenFile[2] })
            };
            // The refresh grant is sent with the program's own client ID and secret, so an OK
            // shows the stored refresh token belongs to that client; the server then retires the
            // pair, leaving this folder's file stale.
            refresh.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                OAUtils.Base64Encode(ConstDef.GetOALocalIRSClientID() + ":" + ConstDef.SetProperty()));
            Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(refresh)).StatusCode);

            // A token file that holds another company's user ID is left as it is, and the sign-in fails.
            File.Copy(Path.Combine(folder.Folder, "JalnoRelIRS7.dat"), Path.Combine(folder.Folder, "JalnoRelIRS8.dat"));
            Assert.Equal(1, folder.Run("ATP=1;CNM=8", _taxAuthority).Status);
            Assert.Equal("7", folder.TokenFile(8)[0]);
        }

        [Fact]
        public void SignIn_WhileTheRedirectPortIsTaken_GivesListenerError()
        {
            using JalnoRelFolder folder = new JalnoRelFolder();
            // 3039 is the port that the program's redirect listener needs, the same port as in
            // RuleTests' service address; holding it on loopback makes that listener fail.
            TcpListener taken = new TcpListener(IPAddress.Loopback, 3039);
            taken.Start();
            try
            {
                Assert.Equal(3, folder.Run("ATP=1;CNM=7", _taxAuthority).Status);
            }
            finally
            {
                // The browser still follows the redirect to the taken port; it is let in and closed.
                taken.AcceptTcpClient().Close();
                // AcceptTcpClient blocks until that connection arrives, so Stop runs only after
                // it.
                taken.Stop();
            }
        }

        [Fact]
        public void SignIn_WithASecretTheTaxAuthorityDoesNotKnow_IsRefused()
        {
            // The file is read as text and the 144 characters after the marker are replaced with
            // 'x', so the secret the program takes from its host file no longer matches the client
            // registered with the server.
            string hostFile = File.ReadAllText(Path.Combine(JalnoRelFolder.StubsFolder, "JalnoRel.exe"));
            const string secretMarker = "95affc057892e727b0f";
            int secret = hostFile.IndexOf(secretMarker) + secretMarker.Length;
            using JalnoRelFolder folder = new JalnoRelFolder(hostFile.Remove(secret, 144).Insert(secret, new string('x', 144)));

            (int status, string text) = folder.Run("ATP=1;CNM=7", _taxAuthority);

            // The server's token endpoint refuses the wrong secret with 401, and no token file is
            // written.
            Assert.Equal(1, status);
            Assert.Contains(SignInRefused, text);
            Assert.False(File.Exists(Path.Combine(folder.Folder, "JalnoRelIRS7.dat")));
        }

        [Fact]
        public void Approval_AfterSignIn_GivesTheConfirmationNumber()
        {
            using JalnoRelFolder folder = new JalnoRelFolder();
            // The pair from this sign-in stays in the folder and serves both approvals below.
            folder.Run("ATP=1;CNM=7", _taxAuthority);

            (int status, string text) = folder.Run(Approval(7), _taxAuthority);

            Assert.Equal(0, status);
            // The server's number is a 14-digit time followed by a 4-digit counter, 18 digits in
            // all.
            Assert.Matches("^[0-9]{10,}$", text);

            // A server error on the first attempt and an approval on the retry give the approval.
            int port = TaxAuthority.FreePort();
            using HttpListener flaky = new HttpListener();
            flaky.Prefixes.Add($"http://127.0.0.1:{port}/");
            flaky.Start();
            // The first request gets 500 and the second an approval, so the program reaches the
            // number only by retrying; it sends the token from the first sign-in, which this
            // listener never checks.
            Task.Run(() =>
            {
                foreach (int answer in new[] { 500, 200 })
                {
                    HttpListenerResponse response = flaky.GetContext().Response;
                    response.StatusCode = answer;
                    byte[] body = Encoding.UTF8.GetBytes(answer == 500 ? "{\"httpCode\":\"500\"}"
                        : "{\"Status\":200,\"Message\":\"Invoice approved\",\"Confirmation_Number\":\"2026121400011\"}");
                    response.OutputStream.Write(body);
                    response.Close();
                }
            });
            // Passing only address points IRS_OPENAPI_ADDRESS at the listener, so this approval
            // never reaches the server.
            Assert.Equal((0, "2026121400011"), folder.Run(Approval(7), address: $"http://127.0.0.1:{port}"));
        }

        [Fact]
        public void Approval_InSandboxMode_SignsInAndApprovesThroughTheSandbox()
        {
            using JalnoRelFolder folder = new JalnoRelFolder();
            // VERT=1 signs company 9 in through the sandbox path, and the server ties each token
            // to the environment in its path.
            Assert.Equal(0, folder.Run("ATP=1;CNM=9;VERT=1", _taxAuthority).Status);

            (int status, string text) = folder.Run(Approval(9, "VERT=1"), _taxAuthority);

            Assert.Equal(0, status);
            Assert.Matches("^[0-9]{10,}$", text);
            // Without VERT=1 the approval goes to production, where the sandbox token is not live,
            // so it ends with status 5.
            Assert.Equal(5, folder.Run(Approval(9), _taxAuthority).Status);
        }

        [Fact]
        public void Approval_WithAnExpiredAccessToken_RenewsThePairAndSucceeds()
        {
            using TaxAuthority shortLived = new TaxAuthority(accessTokenSeconds: 1);
            using JalnoRelFolder folder = new JalnoRelFolder();
            // A separate server whose access tokens live one second; the shared fixture is not
            // used here.
            folder.Run("ATP=1;CNM=7", shortLived);
            string[] signedIn = folder.TokenFile(7);
            // After two seconds the access token is past its expiry, so the server answers the
            // next approval with 401.
            Thread.Sleep(2000);

            (int status, string text) = folder.Run(Approval(7), shortLived);

            Assert.Equal(0, status);
            Assert.Matches("^[0-9]{10,}$", text);
            string[] renewed = folder.TokenFile(7);
            // Both lines change because the program traded the refresh token, and the server
            // issues a new access token and a new refresh token on each trade.
            Assert.NotEqual(signedIn[1], renewed[1]);
            Assert.NotEqual(signedIn[2], renewed[2]);
        }

        [Fact]
        public void Approval_Refusals_GiveStatus5WithTheHebrewText()
        {
            using JalnoRelFolder folder = new JalnoRelFolder();

            (int status, string text) = folder.Run(Approval(7), _taxAuthority);
            // No sign-in has run in this new folder, so there is no token file.
            Assert.Equal(5, status);
            Assert.Equal("יש לבצע לוגין לרשות המיסים", text);

            folder.Run("ATP=1;CNM=7", _taxAuthority);
            (status, text) = folder.Run(Approval(7, "ACRD=" + DateTime.Today.AddMonths(2).ToString("ddMMyyyy"), "ACTA=1180"), _taxAuthority);
            // A date two months ahead breaks the server's one-month rule (435), and ACTA 1180 is
            // not 1000 plus 170 (438); both errors come back in one list, and each becomes a
            // Hebrew line with its code.
            Assert.Equal(5, status);
            Assert.Contains("תאריך החשבונית הוא יותר מחודש קדימה. קוד שגיאה 435", text);
            Assert.Contains("סכום החשבוניות אינו זהה לסכום החשבוניות בפועל. קוד שגיאה 438", text);
            // The log also records the code in English.
            Assert.Contains("error code: 438", folder.Log);

            (status, text) = folder.Run(Approval(7, "CSVN=123456782"), _taxAuthority);
            // The server has no rule that compares the two VAT numbers, so this refusal for CSVN
            // equal to BN comes from the program itself.
            Assert.Equal(5, status);
            Assert.Equal("לא ניתן לקבל מספר הקצאה כאשר מספר ע.מ של לקוח שווה למספר ע.מ של החברה", text);
        }

        [Fact]
        public void MissingOrInvalidParameters_GiveStatus2()
        {
            using JalnoRelFolder folder = new JalnoRelFolder();

            // No TaxAuthority is passed, so the address is one where nothing listens; "ATP" has no
            // '=', which makes the parser return null.
            Assert.Equal(2, folder.Run(null).Status);
            Assert.Equal(2, folder.Run("ATP").Status);
            Assert.Equal(2, folder.Run(Approval(7, "BN")).Status);
        }

        [Fact]
        public void InvalidParameters_AreEachLoggedInOneRun()
        {
            using JalnoRelFolder folder = new JalnoRelFolder();

            // Four faults in one run: BN 123456789 has a wrong check digit, ACABD is zero, ACRD is
            // not ddMMyyyy and ACRN is dropped.
            int status = folder.Run(Approval(7, "BN=123456789", "ACABD=0", "ACRD=2026-12-14", "ACRN")).Status;

            Assert.Equal(2, status);
            // Error lines carry the " E " type that AddToLog writes; exactly four of them shows
            // that every field is checked before status 2 is returned.
            string[] errors = folder.Log.Split('\n').Where(line => line.Contains(" E ")).ToArray();
            Assert.Equal(4, errors.Length);
            Assert.Contains(errors, line => line.EndsWith("BusinessBIDNumber invalid"));
            Assert.Contains(errors, line => line.EndsWith("AccDocAmountBeforeDiscount invalid zero"));
            Assert.Contains(errors, line => line.EndsWith("AccDocRefDate invalid : convert to date error"));
            Assert.Contains(errors, line => line.EndsWith("AccDocRefNumber missing"));
        }
    }
}
