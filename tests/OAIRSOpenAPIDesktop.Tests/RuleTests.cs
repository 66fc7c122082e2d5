/*
 * Calls the program's checks, parameter parser, document-type mapping, encryption and
 * IRSOpenAPIService inside this process, with no server and no separate run. xUnit makes a new
 * instance for each test, so each test gets its own temporary folder: the constructor points
 * OAUtils' static log and host-folder paths at it, and Dispose deletes it. Because those paths are
 * static and JalnoRelFolder.TokenFile also sets them, these tests depend on the assembly running
 * tests one at a time.
 */
using JalnoRel.OAIRSOpenAPIDesktop.Services;
using Newtonsoft.Json;
using Xunit;
using static JalnoRel.OAIRSOpenAPIDesktop.Services.IRSOpenAPIService;
using static JalnoRel.OAIRSOpenAPIDesktop.Services.OALocalData;

namespace OAIRSOpenAPIDesktop.Tests
{
    /// <summary>
    /// The rules that the jobs rest on, called directly.
    /// </summary>
    public class RuleTests : IDisposable
    {
        private readonly JalnoRelFolder _folder = new JalnoRelFolder();

        public RuleTests()
        {
            OAUtils.SetLogFilePath(_folder.Folder, "JalnoRel_log.txt");
            OAUtils.SetJalnoRelFilePath(_folder.Folder);
        }

        public void Dispose()
        {
            _folder.Dispose();
        }

        private IRSOpenAPIService NewService()
        {
            // The service gets a client pair, a redirect address on port 3039, company 7, this
            // folder's token file and a 16-character key.
            return new IRSOpenAPIService("client", "secret", "http://localhost:3039", 7,
                Path.Combine(_folder.Folder, "JalnoRelIRS7.dat"), "0123456789abcdef");
        }

        [Fact]
        public void IDNumberCheckDigit()
        {
            Assert.True(CheckValidation.CheckPIDOrBIDNunberValidation("123456782"));
            // An eight-digit number counts as 012345674: weights 1,2,1,2... give 0+2+2+6+4+1+6+5+4
            // = 30, a multiple of ten.
            Assert.True(CheckValidation.CheckPIDOrBIDNunberValidation("12345674"));
            // 123456789 gives 1+4+3+8+5+3+7+7+9 = 47, so it fails.
            Assert.False(CheckValidation.CheckPIDOrBIDNunberValidation("123456789"));
            Assert.False(CheckValidation.CheckPIDOrBIDNunberValidation("1234"));
            Assert.False(CheckValidation.CheckPIDOrBIDNunberValidation("0123456782"));
            Assert.False(CheckValidation.CheckPIDOrBIDNunberValidation("12345678a"));
            Assert.False(CheckValidation.CheckPIDOrBIDNunberValidation(""));
        }

        [Fact]
        public void ParameterString()
        {
            // A piece splits at its first '=' only, so ACD keeps "a=b"; an empty string has no
            // pieces and gives null.
            Dictionary<string, string> parameters = OAUtils.ParseStringParametersToDictionary("ATP=2;ACRN=;ACD=a=b");
            Assert.Equal("2", parameters["ATP"]);
            Assert.Equal("", parameters["ACRN"]);
            Assert.Equal("a=b", parameters["ACD"]);
            Assert.Null(OAUtils.ParseStringParametersToDictionary("ATP=2;CNM"));
            Assert.Null(OAUtils.ParseStringParametersToDictionary(""));
        }

        [Fact]
        public void DocumentTypesMapToTheTaxAuthorityCodes()
        {
            Assert.Equal(305, OAUtils.GetIRSCodeAccDocByOALocalDocType(TDocumentTypes.dtInvoice));
            Assert.Equal(305, OAUtils.GetIRSCodeAccDocByOALocalDocType(TDocumentTypes.dtInvoiceDeal));
            Assert.Equal(320, OAUtils.GetIRSCodeAccDocByOALocalDocType(TDocumentTypes.dtInvoiceReceipt));
            Assert.Equal(330, OAUtils.GetIRSCodeAccDocByOALocalDocType(TDocumentTypes.dtInvoiceCredit));
            Assert.Equal(330, OAUtils.GetIRSCodeAccDocByOALocalDocType(TDocumentTypes.dtInvoiceDealCredit));
            // dtReceipt falls to the default 0, which the approval's type check rejects.
            Assert.False(CheckInvoiceApprovalInvoiceType(OAUtils.GetIRSCodeAccDocByOALocalDocType(TDocumentTypes.dtReceipt)));
        }

        [Fact]
        public void TokenEncryption_RoundTripsAndRefusesAnotherKey()
        {
            // The key gives 16 ASCII bytes, an AES-128 key; the Hebrew letters take two UTF-8
            // bytes each and still round-trip.
            string encrypted = OAUtils.Encrypt("7\nאבג", "0123456789abcdef");

            Assert.Equal("7\nאבג", OAUtils.Decrypt(encrypted, "0123456789abcdef"));
            // One changed key character makes the GCM tag check fail, and ThrowsAny also accepts
            // the derived exception type that Decrypt throws.
            Assert.ThrowsAny<Exception>(() => OAUtils.Decrypt(encrypted, "0123456789abcdeX"));
        }

        [Fact]
        public async Task TokenFile_ReadsBackATwentyCharacterAccessToken()
        {
            using IRSOpenAPIService service = NewService();
            // Writes a 20-character pair to company 7's token file, which InvoiceApproval must
            // read back.
            service.UpdateIRSOpenApiFile(new string('a', 20), new string('r', 20));

            // IRS_OPENAPI_ADDRESS is unset in this process: nothing listens on the address below,
            // so a token that read back gets as far as a refused request.
            Environment.SetEnvironmentVariable("IRS_OPENAPI_ADDRESS", "http://127.0.0.1:1");
            try
            {
                Assert.Equal(IRSOpenAPIServiceResult.ShaamWebSiteReturnError, await service.InvoiceApproval());
            }
            finally
            {
                // Tests run one at a time, so this process-wide variable is set only while this
                // test runs.
                Environment.SetEnvironmentVariable("IRS_OPENAPI_ADDRESS", null);
            }
        }

        [Fact]
        public void ApprovalRequest_CarriesThePositiveDiscountTheDatesAndTheItems()
        {
            using IRSOpenAPIService service = NewService();

            // The amounts agree: 1000 less the discount of 15 is 985, 17% VAT on 985 is 167.45,
            // and 985 plus 167.45 is 1152.45; the discount is passed in as -15.
            IRSOpenAPIServiceResult result = service.InsertInvoiceApprovalRequest("15", 305, "123456782", DateTime.Today,
                DateTime.Today.AddDays(-1), 1000, -15, 1152.45M, 985, 167.45M, "987654324", "R-15", 188101, 1);
            service.InvoiceApprovalRequestAddItem(1, "A1", 2, "Item", "unit", 1, 1000, 15, 985, 17, 167.45M);

            Assert.Equal(IRSOpenAPIServiceResult.Success, result);
            IRSOpenApiData.IRSInvoice request = service.GetInvoiceApprovalRequest();
            Assert.Equal(15, request.Discount);
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), request.Invoice_Date);
            Assert.Equal(DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), request.Invoice_Issuance_Date);
            Assert.Equal(123456782, request.Vat_Number);
            // Newtonsoft's output shows the added item first in Items, with Index 1.
            Assert.Contains("\"Items\":[{\"Index\":1,\"Catalog_ID\":\"A1\"", JsonConvert.SerializeObject(request));
        }

        [Fact]
        public void InvoiceInformationDetailsRequest_RefusesEachInvalidField()
        {
            using IRSOpenAPIService service = NewService();

            // A single space counts as empty; 987654321 and 12345678 (read as 012345678) give
            // weighted sums of 47 and 34, not multiples of ten, while 987654324 gives 50.
            Assert.Equal(IRSOpenAPIServiceResult.InvoiceInformationDetailsConfirmationNumberIsEmpty,
                service.InsertInvoiceInformationDetailsRequest(" ", "987654324", "123456782"));
            Assert.Equal(IRSOpenAPIServiceResult.InvoiceInformationDetailsCustomerVATNumberInvalid,
                service.InsertInvoiceInformationDetailsRequest("2026121400001", "987654321", "123456782"));
            Assert.Equal(IRSOpenAPIServiceResult.InvoiceInformationDetailsVatNumberInvalid,
                service.InsertInvoiceInformationDetailsRequest("2026121400001", "987654324", "12345678"));
            Assert.Equal(IRSOpenAPIServiceResult.Success,
                service.InsertInvoiceInformationDetailsRequest("2026121400001", "987654324", "123456782"));
        }
    }
}
