/*
 * Connects a desktop client to the Tax Authority Open API. It builds an OAuth authorize address,
 * turns an authorization code or a stored refresh token into an access and refresh token pair, and
 * posts invoice approval requests that come back with a confirmation number. Tokens are kept per
 * user in an encrypted file: UpdateIRSOpenApiFile writes it and GetIRSTokenFromFile reads it, and
 * InvoiceApproval loads from that file before every send. Each operation records its outcome in
 * _lastError, and GetLastError and GetResultStr read it back, with GetResultStr giving Hebrew or
 * English text. The usual order is InsertInvoiceApprovalRequest, then
 * InvoiceApprovalRequestAddItem once per line, then await InvoiceApproval, then
 * GetInvoiceApprovalResponse.
 */
using static JalnoRel.OAIRSOpenAPIDesktop.Services.IRSOpenApiData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace JalnoRel.OAIRSOpenAPIDesktop.Services
{
    /// <summary>
    /// Holds one user's credentials, token file settings and the latest request and response
    /// objects. Most methods report through the shared _lastError field and through getters rather
    /// than through out values, so one instance tracks one sequence of calls at a time.
    /// </summary>
    public class IRSOpenAPIService : IDisposable
    {
        /// <summary>
        /// The client ID and secret are joined as "id:secret" and Base64 encoded into the Basic
        /// Authorization header of both token requests.
        /// </summary>
        private string _clientID;
        private string _secret;
        /// <summary>
        /// Sent unchanged in the authorize address and in both token requests, so all three must
        /// use the same value.
        /// </summary>
        private string _redirectUri;
        /// <summary>
        /// The Bearer token for invoice approval. SetAccessToken, both token exchanges,
        /// UpdateIRSOpenApiFile and GetIRSTokenFromFile all assign it.
        /// </summary>
        private string _irsAccessToken;
        /// <summary>
        /// Read by GetLongTimeTokenByRefreshToken. This class has no public setter for it, so it
        /// comes only from the token file, an earlier exchange or UpdateIRSOpenApiFile.
        /// </summary>
        private string _irsRefreshToken;
        /// <summary>
        /// Holds the text that GetResultStr returns when _lastError is ShaamWebSiteReturnError, one
        /// builder per language. Both stay null until ClearShaamWebSiteReturnError first runs at
        /// the start of a network call.
        /// </summary>
        private StringBuilder _shaamWebSiteErrors;
        private StringBuilder _shaamWebSiteErrorsEng;
        /// <summary>
        /// Assigned as soon as a token response deserializes, before its tokens are checked, so it
        /// can hold a response whose tokens were rejected.
        /// </summary>
        private IRSLongTimeTokenResponse _longTimeTokenResponse;
        /// <summary>
        /// Assigned only when a confirmation number is present and the body deserializes, so after
        /// a failed send it still holds the previous success, if any.
        /// </summary>
        private IRSInvoiceApprovalResponse _invoiceApprovalResponse;
        private IRSInvoiceInformationDetailsResponse _invoiceInformationDetailsResponse;
        private IRSEmergencyInvoicesConfirmationNumbersResponse _emergencyInvoicesConfirmationNumbersResponse;
        /// <summary>
        /// Serialized whole as the body of InvoiceApproval. It is built by
        /// InsertInvoiceApprovalRequest or supplied through SetInvoiceApprovalRequest.
        /// </summary>
        private IRSInvoice _invoiceApprovalRequest;
        private IRSInvoiceInformationDetailsRequest _invoiceInformationDetailsRequest;
        private IRSDonationsReportRequest _donationsReportRequest;
        /// <summary>
        /// Starts at Success (0). Every public operation resets and then overwrites it, so it
        /// reflects only the most recent call.
        /// </summary>
        private IRSOpenAPIServiceResult _lastError;
        private bool disposed = false;
        /// <summary>
        /// Written as the first line of the token file. A file whose first line is another ID is
        /// never overwritten or loaded by this instance.
        /// </summary>
        private int _userID;
        /// <summary>
        /// The token file path and key, passed to OAUtils.Encrypt and OAUtils.Decrypt on every
        /// write and read of the file.
        /// </summary>
        private string _irsFilePath;
        private string _irsKey;

        /// <summary>
        /// Sandbox endpoints, used when ConstDef.IsDebugVer is true. The authorize template carries
        /// {0} for the client ID and {1} for the redirect URI, which string.Format fills in.
        /// </summary>
        private string _shaamGetAuthorizationUriDebug = "https://openapi.taxes.gov.il/shaam/tsandbox/longtimetoken/oauth2/authorize?response_type=code&client_id={0}&scope=scope&redirect_uri={1}";
        private string _shaamLongTimeTokenUriDebug = "https://ita-api.taxes.gov.il/shaam/tsandbox/longtimetoken/oauth2/token";
        private string _shaamInvoicesApprovalUriDebug = "https://ita-api.taxes.gov.il/shaam/tsandbox/Invoices/v1/Approval";

        /// <summary>
        /// Production endpoints, the counterpart of the three sandbox fields above. Each must
        /// contain "/shaam/" because ShaamAddress splits on it.
        /// </summary>
        private string _shaamGetAuthorizationUri = "https://openapi.taxes.gov.il/shaam/production/longtimetoken/oauth2/authorize?response_type=code&client_id={0}&scope=scope&redirect_uri={1}";
        private string _shaamLongTimeTokenUri = "https://ita-api.taxes.gov.il/shaam/production/longtimetoken/oauth2/token";
        private string _shaamInvoicesApprovalUri = "https://ita-api.taxes.gov.il/shaam/production/Invoices/v1/Approval";

        /// <summary>
        /// Message table indexed as [(int)language, (int)result]. Each row has 43 entries, one per
        /// enum member from Success to CustomerVatNumberCannotSameAsBusinessIDNumber in declaration
        /// order, and Last has none. Adding a result therefore needs a matching string at the same
        /// position in both rows.
        /// </summary>
        private string[,] resultStr = {
            {
                "הפעולה הושלמה בהצלחה",
                "AuthorizationCode אינו מוגדר",
                "Authorization קצר ולכן אינו תקין",
                "RefreshToken אינו מוגדר",
                "RefreshToken קצר ולכן אינו תקין",
                "שרת רשות המיסים החזיר שגיאה",
                "שרת רשות המיסים החזיר NULL",
                "שגיאה בפיענוח RefreshToken",
                "חסר טוקן",
                "טוקן שגוי",
                "שגיאה בפיענוח תשובת שרת רשות המיסים",
                "סוג מסמך עבור חשבונית ישראל אינו תקין",
                "מספר ע.מ של העסק מפיק המסמך אינו תקין",
                "מספר ע.מ של הלקוח עבורו הופק המסמך אינו תקין",
                "סכום לפני הנחה של מסמך אינו יכול להיות שווה לאפס",
                "סכום של מסמך כולל מעמ אינו יכול להיות שווה לאפס",
                "סכום של מסמך אינו יכול להיות שווה לאפס",
                "מעמ של מסמך אינו יכול להיות שווה לאפס",
                "מספר ע.מ. של הספק אינו תקין",
                "מספר ע.מ. של הלקוח אינו תקין",
                "מספר הקצאה אינו יכול להיות ריק",
                "מספר ישות של מפיק מסמך התרומה אינו תקין",
                "מספר ישות של התורם אינו תקין",
                "סוג מסמך לדיווח על תרומה אינו תקין",
                "סכום תרומה בשח אינו יכול להיות שווה לאפס",
                "תאריך המסמך ישן יותר משנה ולכן לא ניתן לקבל מספר הקצאה",
                "תאריך התרומה ישן יותר משנה ולכן לא ניתן לדוחח על התרומה",
                "כיון שהוגדר קוד תרומה במטח, ערך סכום תרומה במטח, לא יכול להיות שווה לאפס",
                "מספק בנק חייב להכיל ערך",
                "מספר סניף חייב להכיל ערך",
                "מספר חשבון בנק חייב להכיל ערך",
                "כאשר התרומה באמצעות שיק מספר שיק חייב להכיל ערך",
                "כאשר התרומה באמצעות שיק , סכום שיק חייב להכיל ערך",
                "טוקן שחזר ריק",
                "טוקן שחזר אינו תקין",
                "ריענון טוקן שחזר ריק",
                "ריענון טוקן שחזר אינו תקין",
                "יש לבצע לוגין לרשות המיסים",
                "שגיאה בקבלת טוקן מרשות המיסים עי קוד",
                "שגיאה ביצירת בקשה לקבלת מספר הקצאה",
                "שגיאה בקבלת טוקן מרשות המיסים",
                "שגיאה בקבלת מספר הקצאה",
                "לא ניתן לקבל מספר הקצאה כאשר מספר ע.מ של לקוח שווה למספר ע.מ של החברה"
            },
            {
                "Success",
                "Authorization Code Is Empty",
                "Authorization Invalid",
                "RefreshToken Is Empty",
                "RefreshToken Invalid",
                "Shaam WebSite Return Error",
                "Shaam WebSite Return Null",
                "Parse RefreshToken Error",
                "Token Is Empty",
                "Token Invalid",
                "Parse Response Error",
                "Invoice Approval Invoice Type Invalid",
                "Invoice Approval VatNumber Invalid",
                "Invoice Approval CustomerVATNumber Invalid",
                "Invoice Approval AmountBeforeDiscount Invalid",
                "Invoice Approval PaymentAmountIncludingVAT Invalid",
                "Invoice Approval PaymentAmount Invalid",
                "Invoice Approval VatAmount Invalid",
                "InvoiceInformationDetailsVatNumberInvalid",
                "InvoiceInformationDetailsCustomerVATNumberInvalid",
                "InvoiceInformationDetailsConfirmationNumberIsEmpty",
                "DonationsReportCharityAssociationNumberInvalid",
                "DonationsReportDonorIdentityInvalid",
                "DonationsReportDocTypeInvalid",
                "DonationsReportAmountInNISInvalid",
                "Invoice Approval Invoice Old",
                "DonationsReportReceiptOld",
                "DonationsReportAmountInForeignExchangeInvalid",
                "DonationsReportCheckBankNumberInvalid",
                "DonationsReportCheckBankBranchNumberInvalid",
                "DonationsReportCheckBankAccountNumberInvalid",
                "DonationsReportCheckCheckNumberInvalid",
                "DonationsReportCheckCheckAmountInvalid",
                "AccessToken Returned Is Empty",
                "AccessToken Returned Invalid",
                "RefreshToken Returned Is Empty",
                "RefreshToken Returned Invalid",
                "OpenLoginToShaam",
                "GetLongTimeTokenByAuthorizationCodeError",
                "InsertInvoiceApprovalError",
                "GetLongTimeTokenByRefreshTokenError",
                "InvoiceApprovalError",
                "CustomerVatNumber Cannot Same As BusinessIDNumber"
            }
        };

        /// <summary>
        /// Values are positional from 0 upward, and resultStr uses the cast int as an index.
        /// Inserting or reordering members shifts every later message unless both rows of resultStr
        /// change the same way.
        /// </summary>
        public enum IRSOpenAPIServiceResult
        {
            Success = 0,
            AuthorizationCodeIsEmpty,
            AuthorizationInvalid,
            RefreshTokenIsEmpty,
            RefreshTokenInvalid,
            ShaamWebSiteReturnError,
            ShaamWebSiteReturnNull,
            ParseTokenResponseError,
            TokenIsEmpty,
            TokenInvalid,
            ParseResponseError,
            InvoiceApprovalInvoiceTypeInvalid,
            InvoiceApprovalVatNumberInvalid,
            InvoiceApprovalCustomerVATNumberInvalid,
            InvoiceApprovalAmountBeforeDiscountInvalid,
            InvoiceApprovalPaymentAmountIncludingVATInvalid,
            InvoiceApprovalPaymentAmountInvalid,
            InvoiceApprovalVatAmountInvalid,
            InvoiceInformationDetailsVatNumberInvalid,
            InvoiceInformationDetailsCustomerVATNumberInvalid,
            InvoiceInformationDetailsConfirmationNumberIsEmpty,
            DonationsReportCharityAssociationNumberInvalid,
            DonationsReportDonorIdentityInvalid,
            DonationsReportDocTypeInvalid,
            DonationsReportAmountInNISInvalid,
            InvoiceApprovalInvoiceOld,
            DonationsReportReceiptOld,
            DonationsReportAmountInForeignExchangeInvalid,
            DonationsReportCheckBankNumberInvalid,
            DonationsReportCheckBankBranchNumberInvalid,
            DonationsReportCheckBankAccountNumberInvalid,
            DonationsReportCheckCheckNumberInvalid,
            DonationsReportCheckCheckAmountInvalid,
            AccessTokenReturnedIsEmpty,
            AccessTokenReturnedInvalid,
            RefreshTokenReturnedIsEmpty,
            RefreshTokenReturnedInvalid,
            OpenLoginToShaam,
            GetLongTimeTokenByAuthorizationCodeError,
            InsertInvoiceApprovalError,
            GetLongTimeTokenByRefreshTokenError,
            InvoiceApprovalError,
            CustomerVatNumberCannotSameAsBusinessIDNumber,

            Last
        }

        /// <summary>
        /// Only stores settings. No network or file access happens until a token or approval method
        /// runs.
        /// </summary>
        public IRSOpenAPIService(string clientID, string secret, string redirectUri, int userID, string irsFilePath, string irsKey)
        {
            _clientID = clientID;
            _secret = secret;
            _redirectUri = redirectUri;
            _userID = userID;
            _irsFilePath = irsFilePath;
            _irsKey = irsKey;
        }

        /// <summary>
        /// Chooses between the sandbox and production authorize templates, then applies any address
        /// override from the environment.
        /// </summary>
        private string GetShaamGetAuthorizationUri()
        {
            if (ConstDef.IsDebugVer) 
                return ShaamAddress(_shaamGetAuthorizationUriDebug);
            return ShaamAddress(_shaamGetAuthorizationUri);
        }
        /// <summary>
        /// Both token exchanges use the same token endpoint; only their form parameters differ.
        /// </summary>
        private string GetShaamLongTimeTokenUri()
        {
            if (ConstDef.IsDebugVer)
                return ShaamAddress(_shaamLongTimeTokenUriDebug);
            return ShaamAddress(_shaamLongTimeTokenUri);
        }
        private string GetShaamInvoicesApprovalUri()
        {
            if (ConstDef.IsDebugVer)
                return ShaamAddress(_shaamInvoicesApprovalUriDebug);
            return ShaamAddress(_shaamInvoicesApprovalUri);
        }
        /// <summary>
        /// The IRS_OPENAPI_ADDRESS setting (e.g. "http://127.0.0.1:5080"), when set, replaces the
        /// scheme and host of an address and keeps its path; unset, the address is used as written.
        /// </summary>
        private static string ShaamAddress(string uri)
        {
            string address = Environment.GetEnvironmentVariable("IRS_OPENAPI_ADDRESS");
            if (string.IsNullOrWhiteSpace(address))
                return uri;
            // Trailing slashes on the override are trimmed so exactly one slash comes before
            // "shaam". Substring starts at the first "/shaam/" and keeps the rest, query string
            // included, so the authorize template keeps its {0} and {1} placeholders for the later
            // Format call.
            return address.TrimEnd('/') + uri.Substring(uri.IndexOf("/shaam/"));
        }
        /// <summary>
        /// Follows the standard dispose pattern. After this call the finalizer is suppressed, so
        /// Dispose(false) runs only for instances that were never disposed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only writes a log line. The flag is set only on the Dispose() path, so a repeated
        /// Dispose() logs once, while the finalizer path logs with False.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            OAUtils.AddToLog(string.Format("IRSOpenAPIService Dispose({0})", disposing),
                "I");
            if (disposing)
            {
                disposed = true;
            }
        }
        ~IRSOpenAPIService()
        {
            Dispose(false);
        }
        /// <summary>
        /// A ShaamWebSiteReturnError result returns the text gathered during the last network call;
        /// every other result comes from resultStr. For example, after InsertInvoiceApprovalRequest
        /// rejects type 300, the English text is "Invoice Approval Invoice Type Invalid".
        /// </summary>
        public string GetResultStr(ConstDef.eOALanguageTypes UILanguage)
        {
            if (_lastError == IRSOpenAPIServiceResult.ShaamWebSiteReturnError)
                return BuildShaamWebSiteReturnError(UILanguage);
            return resultStr[(int)UILanguage,(int)_lastError];
        }
        public IRSOpenAPIServiceResult GetLastError()
        {
            return _lastError;
        }
        public IRSInvoice GetInvoiceApprovalRequest()
        {
            return _invoiceApprovalRequest;
        }
        /// <summary>
        /// Replaces the request with a caller-built invoice. None of the checks in
        /// InsertInvoiceApprovalRequest run on it, and InvoiceApprovalRequestAddItem needs its
        /// Items list to be non-null.
        /// </summary>
        public void SetInvoiceApprovalRequest(IRSInvoice iRSInvoice)
        {
            _invoiceApprovalRequest = iRSInvoice;
        }
        public IRSLongTimeTokenResponse GetLongTimeTokenResponse()
        {
            return _longTimeTokenResponse;
        }
        public IRSInvoiceApprovalResponse GetInvoiceApprovalResponse()
        {
            return _invoiceApprovalResponse;
        }
        public IRSInvoiceInformationDetailsResponse GetInvoiceInformationDetailsResponse()
        {
            return _invoiceInformationDetailsResponse;
        }
        public IRSEmergencyInvoicesConfirmationNumbersResponse GetEmergencyInvoicesConfirmationNumbersResponse()
        {
            return _emergencyInvoicesConfirmationNumbersResponse;
        }
        /// <summary>
        /// Hebrew gets the Hebrew builder, and every other language value gets the English one.
        /// </summary>
        string BuildShaamWebSiteReturnError(ConstDef.eOALanguageTypes UILanguage)
        {
            if (UILanguage == ConstDef.eOALanguageTypes.Hebrew)
                return _shaamWebSiteErrors.ToString();
            else
                return _shaamWebSiteErrorsEng.ToString();
        }
        /// <summary>
        /// Runs at the start of each network operation and of each approval attempt. Each builder
        /// then holds one heading line, and status or server error text is appended after it.
        /// </summary>
        void ClearShaamWebSiteReturnError()
        {
            _shaamWebSiteErrors = new StringBuilder();
            _shaamWebSiteErrorsEng = new StringBuilder();
            _shaamWebSiteErrors.AppendLine(resultStr[(int)ConstDef.eOALanguageTypes.Hebrew, (int)IRSOpenAPIServiceResult.ShaamWebSiteReturnError]);
            _shaamWebSiteErrorsEng.AppendLine(resultStr[(int)ConstDef.eOALanguageTypes.English, (int)IRSOpenAPIServiceResult.ShaamWebSiteReturnError]);
        }

        /// <summary>
        /// A null becomes an empty string. InvoiceApproval reloads the token from the file first,
        /// so a value set here is replaced whenever the file holds a valid entry for this user.
        /// </summary>
        public void SetAccessToken(string accessToken)
        {
            _irsAccessToken = accessToken?.Trim() ?? "";
        }

        /// <summary>
        /// Checks the confirmation number, then the customer number, then the business number, and
        /// stops at the first failure. There is no try block here, so an Int32.Parse exception
        /// reaches the caller, and the built request is stored only on success.
        /// </summary>
        public IRSOpenAPIServiceResult InsertInvoiceInformationDetailsRequest(string confirmationNumber, string customerVATNumber, 
            string vatNumber)
        {
            // Reset to Success first. Each later block runs only while the value is still Success,
            // so the earliest failing check decides the result.
            _lastError = IRSOpenAPIServiceResult.Success;
            if (_lastError == IRSOpenAPIServiceResult.Success)
            {
                if (string.IsNullOrWhiteSpace(confirmationNumber))
                    _lastError = IRSOpenAPIServiceResult.InvoiceInformationDetailsConfirmationNumberIsEmpty;
            }
            if (_lastError == IRSOpenAPIServiceResult.Success)
            {
                if (!CheckValidation.CheckPIDOrBIDNunberValidation(customerVATNumber))
                    _lastError = IRSOpenAPIServiceResult.InvoiceInformationDetailsCustomerVATNumberInvalid;
            }
            if (_lastError == IRSOpenAPIServiceResult.Success)
            {
                if (!CheckValidation.CheckPIDOrBIDNunberValidation(vatNumber))
                    _lastError = IRSOpenAPIServiceResult.InvoiceInformationDetailsVatNumberInvalid;
            }

            if (_lastError == IRSOpenAPIServiceResult.Success)
            {
                IRSInvoiceInformationDetailsRequest invDetailsReq = new IRSInvoiceInformationDetailsRequest();
                invDetailsReq.Confirmation_Number = confirmationNumber;
                invDetailsReq.Customer_VAT_Number = Int32.Parse(customerVATNumber);
                invDetailsReq.Vat_Number = Int32.Parse(vatNumber);
                _invoiceInformationDetailsRequest = invDetailsReq;
            }
            return _lastError;
        }
        /// <summary>
        /// Validates the type, both ID numbers, the four amounts and both dates, then builds the
        /// invoice with an empty item list. After that it rejects a customer number equal to the
        /// business number. Any exception becomes InsertInvoiceApprovalError, with its message
        /// logged.
        /// </summary>
        public IRSOpenAPIServiceResult InsertInvoiceApprovalRequest(string invoiceID, int invoiceType, string vatNumber, DateTime invoiceDate,
            DateTime invoiceIssuanceDate
            , decimal amountBeforeDiscount, decimal discount,
            decimal paymentAmountIncludingVAT, decimal paymentAmount, decimal vATAmount,
            string customerVATNumber, string invoiceReferenceNumber, int accountingSoftwareNumber, int action = 0)
        {
            try
            {
                _lastError = IRSOpenAPIServiceResult.Success;
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    // Runs first, so a bad type is reported even if every other argument is also
                    // invalid.
                    if (!CheckInvoiceApprovalInvoiceType(invoiceType))
                        _lastError = IRSOpenAPIServiceResult.InvoiceApprovalInvoiceTypeInvalid;
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    if(!CheckValidation.CheckPIDOrBIDNunberValidation(vatNumber))
                        _lastError = IRSOpenAPIServiceResult.InvoiceApprovalVatNumberInvalid;
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    if (!CheckValidation.CheckPIDOrBIDNunberValidation(customerVATNumber))
                        _lastError = IRSOpenAPIServiceResult.InvoiceApprovalCustomerVATNumberInvalid;
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    // All four amounts must be strictly positive; zero and negative values both
                    // fail. The discount is not checked here.
                    if (amountBeforeDiscount <= 0.0M)
                        _lastError = IRSOpenAPIServiceResult.InvoiceApprovalAmountBeforeDiscountInvalid;
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    if (paymentAmountIncludingVAT <= 0.0M)
                        _lastError = IRSOpenAPIServiceResult.InvoiceApprovalPaymentAmountIncludingVATInvalid;
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    if (paymentAmount <= 0.0M)
                        _lastError = IRSOpenAPIServiceResult.InvoiceApprovalPaymentAmountInvalid;
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    if (vATAmount <= 0.0M)
                        _lastError = IRSOpenAPIServiceResult.InvoiceApprovalVatAmountInvalid;
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    // Strict comparison against today one year back. An invoice dated exactly one
                    // year before today passes, and one dated a day earlier gives
                    // InvoiceApprovalInvoiceOld. Both dates map to that same result.
                    if (invoiceDate < DateTime.Today.AddYears(-1))
                        _lastError = IRSOpenAPIServiceResult.InvoiceApprovalInvoiceOld;
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    if (invoiceIssuanceDate < DateTime.Today.AddYears(-1))
                        _lastError = IRSOpenAPIServiceResult.InvoiceApprovalInvoiceOld;
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    IRSInvoice invoiceApprovalRequest = new IRSInvoice();
                    invoiceApprovalRequest.Invoice_ID = invoiceID;
                    invoiceApprovalRequest.Invoice_Type = invoiceType;
                    invoiceApprovalRequest.Invoice_Reference_Number = invoiceReferenceNumber;
                    // Int32.Parse runs after the CheckValidation calls. A format or overflow
                    // exception lands in the catch as InsertInvoiceApprovalError.
                    invoiceApprovalRequest.Vat_Number = Int32.Parse(vatNumber);
                    invoiceApprovalRequest.Customer_VAT_Number = Int32.Parse(customerVATNumber);
                    invoiceApprovalRequest.Accounting_Software_Number = accountingSoftwareNumber;
                    invoiceApprovalRequest.Action = action;
                    invoiceApprovalRequest.Amount_Before_Discount = amountBeforeDiscount;
                    // The discount is stored as an absolute value, so -10 and 10 both send 10.
                    invoiceApprovalRequest.Discount = Math.Abs(discount);
                    invoiceApprovalRequest.Payment_Amount = paymentAmount;
                    invoiceApprovalRequest.Payment_Amount_Including_VAT = paymentAmountIncludingVAT;
                    invoiceApprovalRequest.VAT_Amount = vATAmount;
                    // Only the date is sent, as yyyy-MM-dd, and the time of day is dropped.
                    invoiceApprovalRequest.Invoice_Date = invoiceDate.ToString("yyyy-MM-dd");
                    invoiceApprovalRequest.Invoice_Issuance_Date = invoiceIssuanceDate.ToString("yyyy-MM-dd");
                    invoiceApprovalRequest.Items = new List<IRSInvoiceItem>();
                    // Stored before the same-number check below, so a request rejected there still
                    // remains in _invoiceApprovalRequest.
                    _invoiceApprovalRequest = invoiceApprovalRequest;
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    // Compared after parsing, so "012345678" and "12345678" both become 12345678
                    // and count as the same number.
                    if (_invoiceApprovalRequest.Customer_VAT_Number == _invoiceApprovalRequest.Vat_Number)
                    { 
                        _lastError = IRSOpenAPIServiceResult.CustomerVatNumberCannotSameAsBusinessIDNumber;
                    }
                }

            }
            catch (Exception ex)
            {
                _lastError = IRSOpenAPIServiceResult.InsertInvoiceApprovalError;
                OAUtils.AddToLog("IRSOpenAPIService InsertInvoiceApprovalRequest ex: " + ex.Message, "E");
            }
            return _lastError;
        }
        /// <summary>
        /// Appends one line to the current request's Items. Insert or Set must come first, or Items
        /// is null and Add throws. Values are stored as given, without the checks or the absolute
        /// value applied to the invoice discount.
        /// </summary>
        public void InvoiceApprovalRequestAddItem(int index, string catalogID, int category, string description, string measureUnitDescription, decimal quantity,
            decimal pricePerUnit, decimal discount, decimal totalAmount, decimal vATRate, decimal vATAmount)
        {
            IRSInvoiceItem invoiceItem = new IRSInvoiceItem() { Catalog_ID = catalogID, Index = index, Category = category, 
                Description = description, Discount = discount, Measure_Unit_Description = measureUnitDescription, 
                Price_Per_Unit = pricePerUnit, Quantity = quantity, Total_Amount = totalAmount, VAT_Amount = vATAmount, VAT_Rate = vATRate };
            _invoiceApprovalRequest.Items.Add(invoiceItem);
        }
        /// <summary>
        /// Only 305, 310, 320, 330 and 332 pass, and any other value returns false.
        /// </summary>
        public static bool CheckInvoiceApprovalInvoiceType(int invoiceType)
        {
            switch (invoiceType)
            {
                case 305:
                case 310:
                case 320:
                case 330:
                case 332:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Produces an OAuth authorize request with response_type=code. The code it yields is what
        /// GetLongTimeTokenByAuthorizationCode sends with grant_type authorization_code and the
        /// same redirect URI.
        /// </summary>
        public string GetUriForLoginToShaamUsingWebBrowser()
        {
            return string.Format(GetShaamGetAuthorizationUri(), _clientID, _redirectUri);
        }
        /// <summary>
        /// Exchanges an authorization code for a token pair, checks both returned tokens, writes
        /// them to the encrypted file and keeps them in memory. Results are
        /// AuthorizationCodeIsEmpty or AuthorizationInvalid before any request, and
        /// ShaamWebSiteReturnNull, ShaamWebSiteReturnError, ParseTokenResponseError or
        /// ParseResponseError from the server side. The token checks and the file write add their
        /// own results, and any exception gives GetLongTimeTokenByAuthorizationCodeError.
        /// </summary>
        public IRSOpenAPIServiceResult GetLongTimeTokenByAuthorizationCode(string authorizationCode)
        {
            OAUtils.AddToLog("IRSOpenAPIService GetLongTimeTokenByAuthorizationCode", "D");
            try
            {
                _lastError = IRSOpenAPIServiceResult.Success;
                ClearShaamWebSiteReturnError();
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    if (String.IsNullOrWhiteSpace(authorizationCode))
                    {
                        _lastError = IRSOpenAPIServiceResult.AuthorizationCodeIsEmpty;
                    }
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    // Length is checked before trimming. " abcdefghi " has 11 characters and
                    // passes, then is sent as the 9-character "abcdefghi".
                    if (authorizationCode.Length < 10)
                    {
                        _lastError = IRSOpenAPIServiceResult.AuthorizationInvalid;
                    }
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    authorizationCode = authorizationCode.Trim();
                    var client = new RestSharp.RestClient(GetShaamLongTimeTokenUri());
                    var request = new RestSharp.RestRequest(GetShaamLongTimeTokenUri(), RestSharp.Method.Post);
                    // HTTP Basic credentials: the Base64 of "clientID:secret".
                    var accessTokenInvocationInfo = _clientID + ":" + _secret;
                    var encodedAccessTokenInvocationInfo = OAUtils.Base64Encode(accessTokenInvocationInfo);
                    request.AddHeader("Authorization", "Basic " + encodedAccessTokenInvocationInfo);
                    // With a POST, RestSharp sends these parameters as form fields in the body.
                    request.AddParameter("grant_type", "authorization_code");
                    request.AddParameter("code", authorizationCode);
                    request.AddParameter("scope", "scope");
                    request.AddParameter("redirect_uri", _redirectUri);

                    // A synchronous call inside a non-async method. RestSharp reports HTTP error
                    // statuses on the response rather than throwing, so they reach the status
                    // branches below.
                    var response = client.Execute(request);
                    if (response != null)
                    {
                        // A 200 with null content counts as an error status and takes the else
                        // branch.
                        if (response.StatusCode == HttpStatusCode.OK && response.Content != null)
                        {
                            IRSLongTimeTokenResponse? longTimeTokenResponse = JsonConvert.DeserializeObject<
                                IRSLongTimeTokenResponse>(response.Content);
                            if (longTimeTokenResponse != null)
                            {
                                _longTimeTokenResponse = longTimeTokenResponse;
                                if (string.IsNullOrWhiteSpace(_longTimeTokenResponse.access_token))
                                {
                                    _lastError = IRSOpenAPIServiceResult.AccessTokenReturnedIsEmpty;
                                }
                                if (_lastError == IRSOpenAPIServiceResult.Success)
                                {
                                    // Returned tokens need at least 20 characters, the same limit
                                    // UpdateIRSOpenApiFile and GetIRSTokenFromFile apply.
                                    if (_longTimeTokenResponse.access_token.Length < 20)
                                    {
                                        _lastError = IRSOpenAPIServiceResult.AccessTokenReturnedInvalid;
                                    }
                                }
                                if (_lastError == IRSOpenAPIServiceResult.Success)
                                {
                                    if (string.IsNullOrWhiteSpace(_longTimeTokenResponse.refresh_token))
                                    {
                                        _lastError = IRSOpenAPIServiceResult.RefreshTokenReturnedIsEmpty;
                                    }
                                }
                                if (_lastError == IRSOpenAPIServiceResult.Success)
                                {
                                    if (_longTimeTokenResponse.refresh_token.Length < 20)
                                    {
                                        _lastError = IRSOpenAPIServiceResult.RefreshTokenReturnedInvalid;
                                    }
                                }
                                if (_lastError == IRSOpenAPIServiceResult.Success)
                                {
                                    // UpdateIRSOpenApiFile runs its checks only while _lastError
                                    // is Success, which is guaranteed here.
                                    _lastError = UpdateIRSOpenApiFile(_longTimeTokenResponse.access_token, _longTimeTokenResponse.refresh_token);
                                }
                                // The in-memory tokens take the returned values even when a check
                                // or the file write failed.
                                _irsAccessToken = _longTimeTokenResponse.access_token;
                                _irsRefreshToken = _longTimeTokenResponse.refresh_token;
                                OAUtils.AddToLog($"IRSOpenAPIService GetLongTimeTokenByAuthorizationCode _lastError {_lastError}", "D");
                            }
                            else
                            {
                                _lastError = IRSOpenAPIServiceResult.ParseTokenResponseError;
                            }
                        }
                        else
                        {
                            // Both builders get the heading plus the status text. The body's error
                            // and error_description fields are added only to the log line, because
                            // errorstr is extended after it has been appended.
                            _lastError = IRSOpenAPIServiceResult.ShaamWebSiteReturnError;
                            string errorstr = GetErrorStringByStatusCode(response.StatusCode, ConstDef.eOALanguageTypes.English);
                            _shaamWebSiteErrors.Append(GetErrorStringByStatusCode(response.StatusCode, ConstDef.eOALanguageTypes.Hebrew));
                            _shaamWebSiteErrorsEng.Append(errorstr);
                            if (response.Content != null)
                            {
                                // An empty body deserializes to null, which turns the result into
                                // ParseResponseError below. A body that is not JSON throws and
                                // ends in the catch.
                                IRSLongTimeTokenErrorResponse? longTimeTokenErrorResponse = JsonConvert.DeserializeObject<
                                    IRSLongTimeTokenErrorResponse>(response.Content);
                                if (longTimeTokenErrorResponse != null)
                                {
                                    if (!string.IsNullOrWhiteSpace(longTimeTokenErrorResponse.error))
                                    {
                                        errorstr += "error: " + longTimeTokenErrorResponse.error;
                                    }
                                    if (!string.IsNullOrWhiteSpace(longTimeTokenErrorResponse.error_description))
                                    {
                                        errorstr += "error_description: " + longTimeTokenErrorResponse.error_description;
                                    }
                                    OAUtils.AddToLog("IRSOpenAPIService GetLongTimeTokenByAuthorizationCode " + errorstr,
                                        "E");
                                }
                                else
                                {
                                    _lastError = IRSOpenAPIServiceResult.ParseResponseError;
                                }
                            }
                        }
                    }
                    else 
                    {
                        _lastError = IRSOpenAPIServiceResult.ShaamWebSiteReturnNull;
                    }
                }
            }
            catch (Exception ex)
            {
                _lastError = IRSOpenAPIServiceResult.GetLongTimeTokenByAuthorizationCodeError;
                OAUtils.AddToLog("IRSOpenAPIService GetLongTimeTokenByAuthorizationCode ex: " + ex.Message, "E");
            }

            return _lastError;
        }
        /// <summary>
        /// Same flow as the authorization-code exchange, but with grant_type refresh_token and the
        /// refresh token already held in memory. A success replaces both tokens and rewrites the
        /// file, so the old refresh token is no longer kept. InvoiceApproval calls this after a
        /// 401.
        /// </summary>
        public IRSOpenAPIServiceResult GetLongTimeTokenByRefreshToken()
        {
            OAUtils.AddToLog("IRSOpenAPIService GetLongTimeTokenByRefreshToken", "D");
            try
            {
                _lastError = IRSOpenAPIServiceResult.Success;
                ClearShaamWebSiteReturnError();
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    if (String.IsNullOrWhiteSpace(_irsRefreshToken))
                    {
                        _lastError = IRSOpenAPIServiceResult.RefreshTokenIsEmpty;
                    }
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    // At least 10 characters before trimming. The trimmed value is stored back
                    // into the field before it is sent.
                    if (_irsRefreshToken.Length < 10)
                    {
                        _lastError = IRSOpenAPIServiceResult.RefreshTokenInvalid;
                    }
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    _irsRefreshToken = _irsRefreshToken.Trim();
                    var client = new RestSharp.RestClient(GetShaamLongTimeTokenUri());
                    var request = new RestSharp.RestRequest(GetShaamLongTimeTokenUri(), RestSharp.Method.Post);
                    var accessTokenInvocationInfo = _clientID + ":" + _secret;
                    var encodedAccessTokenInvocationInfo = OAUtils.Base64Encode(accessTokenInvocationInfo);
                    request.AddHeader("Authorization", "Basic " + encodedAccessTokenInvocationInfo);
                    request.AddParameter("grant_type", "refresh_token");
                    request.AddParameter("refresh_token", _irsRefreshToken);
                    request.AddParameter("scope", "scope");
                    request.AddParameter("redirect_uri", _redirectUri);

                    var response = client.Execute(request);
                    if (response != null)
                    {
                        if (response.StatusCode == HttpStatusCode.OK && response.Content != null)
                        {
                            IRSLongTimeTokenResponse? longTimeTokenResponse = JsonConvert.DeserializeObject<
                                IRSLongTimeTokenResponse>(response.Content);
                            if (longTimeTokenResponse != null)
                            {
                                _longTimeTokenResponse = longTimeTokenResponse;
                                if (string.IsNullOrWhiteSpace(_longTimeTokenResponse.access_token))
                                {
                                    _lastError = IRSOpenAPIServiceResult.AccessTokenReturnedIsEmpty;
                                }
                                if (_lastError == IRSOpenAPIServiceResult.Success)
                                {
                                    if (_longTimeTokenResponse.access_token.Length < 20)
                                    {
                                        _lastError = IRSOpenAPIServiceResult.AccessTokenReturnedInvalid;
                                    }
                                }
                                if (_lastError == IRSOpenAPIServiceResult.Success)
                                {
                                    if (string.IsNullOrWhiteSpace(_longTimeTokenResponse.refresh_token))
                                    {
                                        _lastError = IRSOpenAPIServiceResult.RefreshTokenReturnedIsEmpty;
                                    }
                                }
                                if (_lastError == IRSOpenAPIServiceResult.Success)
                                {
                                    if (_longTimeTokenResponse.refresh_token.Length < 20)
                                    {
                                        _lastError = IRSOpenAPIServiceResult.RefreshTokenReturnedInvalid;
                                    }
                                }
                                if (_lastError == IRSOpenAPIServiceResult.Success)
                                {
                                    _lastError = UpdateIRSOpenApiFile(_longTimeTokenResponse.access_token, _longTimeTokenResponse.refresh_token);
                                }
                                // As in the code exchange, memory takes the new pair even if the
                                // checks or the file write failed, so a later call uses them.
                                _irsAccessToken = _longTimeTokenResponse.access_token; 
                                _irsRefreshToken = _longTimeTokenResponse.refresh_token;
                                OAUtils.AddToLog($"IRSOpenAPIService GetLongTimeTokenByRefreshToken _lastError {_lastError}", "D");
                            }
                            else
                            {
                                _lastError = IRSOpenAPIServiceResult.ParseTokenResponseError;
                            }
                        }
                        else
                        {
                            // The status goes into both builders, while body details go only to
                            // the log, as in the authorization-code exchange.
                            _lastError = IRSOpenAPIServiceResult.ShaamWebSiteReturnError;
                            string errorstr = GetErrorStringByStatusCode(response.StatusCode, ConstDef.eOALanguageTypes.English);
                            _shaamWebSiteErrors.Append(GetErrorStringByStatusCode(response.StatusCode, ConstDef.eOALanguageTypes.Hebrew));
                            _shaamWebSiteErrorsEng.Append(errorstr);
                            if (response.Content != null)
                            {
                                IRSLongTimeTokenErrorResponse? longTimeTokenErrorResponse = JsonConvert.DeserializeObject<
                                    IRSLongTimeTokenErrorResponse>(response.Content);
                                if (longTimeTokenErrorResponse != null)
                                {
                                    if (!string.IsNullOrWhiteSpace(longTimeTokenErrorResponse.error))
                                    {
                                        errorstr += "error: " + longTimeTokenErrorResponse.error;
                                    }
                                    if (!string.IsNullOrWhiteSpace(longTimeTokenErrorResponse.error_description))
                                    {
                                        errorstr += "error_description: " + longTimeTokenErrorResponse.error_description;
                                    }
                                    OAUtils.AddToLog("IRSOpenAPIService GetLongTimeTokenByRefreshToken " + errorstr,
                                        "E");
                                }
                                else
                                {
                                    _lastError = IRSOpenAPIServiceResult.ParseResponseError;
                                }
                            }
                        }
                    }
                    else
                    {
                        _lastError = IRSOpenAPIServiceResult.ShaamWebSiteReturnNull;
                    }
                }
            }
            catch (Exception ex)
            {
                _lastError = IRSOpenAPIServiceResult.GetLongTimeTokenByRefreshTokenError;
                OAUtils.AddToLog("IRSOpenAPIService GetLongTimeTokenByRefreshToken ex: " + ex.Message, "E");
            }
            return _lastError;
        }
        /// <summary>
        /// Loads the token pair from the file, then posts the serialized request with up to three
        /// attempts. A success stores the response and returns Success, and a recognized server
        /// error body returns ShaamWebSiteReturnError with its text. Callers pass nothing: on the
        /// first 401 this refreshes the token and calls itself once with 1, and a 401 inside that
        /// call gives OpenLoginToShaam. Any exception gives InvoiceApprovalError.
        /// </summary>
        public async Task<IRSOpenAPIServiceResult> InvoiceApproval(int numUnauthorized = 0)
        {
            try
            {
                _lastError = IRSOpenAPIServiceResult.Success;
                ClearShaamWebSiteReturnError();
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    // With no usable file entry this returns OpenLoginToShaam without contacting
                    // the server.
                    _lastError = GetIRSTokenFromFile();
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    var client = new RestSharp.RestClient(GetShaamInvoicesApprovalUri());
                    var request = new RestSharp.RestRequest(GetShaamInvoicesApprovalUri(), RestSharp.Method.Post);
                    // Serialized once, so every attempt in the loop sends the same body built from
                    // the request as it stood here.
                    var requestStr = JsonConvert.SerializeObject(_invoiceApprovalRequest);
                    // Uses the file-loaded access token as a Bearer token. The body goes in as raw
                    // JSON rather than form fields.
                    request.AddHeader("Authorization", "Bearer " + _irsAccessToken);
                    request.AddHeader("content-type", "application/json");
                    request.AddHeader("accept", "application/json");
                    request.AddParameter("application/json", requestStr, RestSharp.ParameterType.RequestBody);


                    // Bad statuses, a null response and an unparsable body are retried. A 401, a
                    // success and a recognized error body return at once, and the breaks below
                    // leave the loop early. For example, three 500 responses make three attempts
                    // about 100 ms apart and end as ShaamWebSiteReturnError with the third
                    // attempt's text.
                    int retCount = 0;
                    do
                    {
                        // Cleared on each pass, so only the last attempt's result and server error
                        // are reported.
                        _lastError = IRSOpenAPIServiceResult.Success;
                        ClearShaamWebSiteReturnError();
                        retCount++;
                        var response = client.Execute(request);
                        if (response != null)
                        {
                            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                // Nonzero only inside the call made after a refresh, so a second
                                // 401 skips refreshing and reports that a new login is needed.
                                if (numUnauthorized != 0)
                                {
                                    _lastError = IRSOpenAPIServiceResult.OpenLoginToShaam;
                                }
                                if (_lastError == IRSOpenAPIServiceResult.Success)
                                {
                                    // A successful refresh has already rewritten the file, which
                                    // the nested call reads back through GetIRSTokenFromFile.
                                    _lastError = GetLongTimeTokenByRefreshToken();
                                }
                                if (_lastError == IRSOpenAPIServiceResult.Success)
                                {
                                    // The nested call clears the error builders and sets its own
                                    // result, which is returned as is. The current loop ends here.
                                    _lastError = await InvoiceApproval(1);
                                }
                                else
                                {
                                    _lastError = IRSOpenAPIServiceResult.OpenLoginToShaam;
                                }
                                return _lastError;
                            }
                            else if (response.StatusCode == System.Net.HttpStatusCode.OK && response.Content != null)
                            {
                                // The body must be a JSON object. An array would fail the cast and
                                // end in the catch, and a null or empty body gives null, which
                                // becomes ParseResponseError below.
                                var jobj = (JObject)JsonConvert.DeserializeObject(response.Content);
                                OAUtils.AddToLog("result IRSInvoiceApproval: " + jobj, "D");
                                if (jobj != null)
                                {
                                    string? confirmationNumber = jobj["Confirmation_Number"]?.Value<string>();
                                    // A blank or missing number, or "0", counts as no approval,
                                    // and the body is then read as one of the error shapes.
                                    if (!string.IsNullOrWhiteSpace(confirmationNumber) && confirmationNumber.Trim() != "0")
                                    {
                                        IRSInvoiceApprovalResponse? invoiceApprovalResponse = JsonConvert.DeserializeObject<
                                            IRSInvoiceApprovalResponse>(response.Content);
                                        if (invoiceApprovalResponse != null)
                                        {
                                            _invoiceApprovalResponse = invoiceApprovalResponse;
                                            return _lastError;
                                        }
                                        else
                                        {
                                            // Leaves the loop without further attempts.
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // Error_Id marks the single-message error shape. Its
                                        // Message is appended verbatim to both builders, with no
                                        // translation.
                                        string? errorId = jobj["Error_Id"]?.Value<string>();
                                        if (errorId != null)
                                        {
                                            IRSInvoiceApprovalInvalidErrorResponse? invoiceApprovalErrorResponse =
                                                JsonConvert.DeserializeObject<IRSInvoiceApprovalInvalidErrorResponse>(
                                                response.Content);
                                            if (invoiceApprovalErrorResponse == null)
                                            {
                                                break;
                                            }
                                            _lastError = IRSOpenAPIServiceResult.ShaamWebSiteReturnError;
                                            string error = invoiceApprovalErrorResponse.Message;
                                            _shaamWebSiteErrors.AppendLine(error);
                                            _shaamWebSiteErrorsEng.AppendLine(error);
                                            OAUtils.AddToLog($"IRSOpenAPIService InvoiceApproval error: {error}, errorID: {errorId} ",
                                                "E");
                                            return _lastError;
                                        }
                                        else
                                        { 
                                            // Without Error_Id the body is read as a list of
                                            // errors, each with a code and a message. A missing
                                            // Message or errors list throws and ends in the catch.
                                            IRSInvoiceApprovalMoreInvalidErrorResponse? invoiceApprovalErrorResponse = 
                                                JsonConvert.DeserializeObject<
                                                IRSInvoiceApprovalMoreInvalidErrorResponse>(response.Content);
                                            if (invoiceApprovalErrorResponse == null)
                                            {
                                                break;
                                            }
                                            _lastError = IRSOpenAPIServiceResult.ShaamWebSiteReturnError;
                                            int nErrorsItems = invoiceApprovalErrorResponse.Message.errors.Count;
                                            // Numbering appears only with two or more errors. With
                                            // two, the English text gets "found 2 errors:", "error
                                            // num 1:" and its line, then "error num 2:" and its
                                            // line.
                                            if (nErrorsItems > 1)
                                            {
                                                _shaamWebSiteErrors.AppendLine($"נמצאו {nErrorsItems} שגיאות:");
                                                _shaamWebSiteErrorsEng.AppendLine($"found {nErrorsItems} errors:");
                                            }
                                            int nNumItem = 1;
                                            foreach (var errorItem in invoiceApprovalErrorResponse.Message.errors)
                                            {
                                                if (nErrorsItems > 1)
                                                {
                                                    _shaamWebSiteErrors.AppendLine($"שגיאה מספר {nNumItem}:");
                                                    // The counter increments after the Hebrew line has
                                                    // used it, so both languages show the same number
                                                    // for each error.
                                                    _shaamWebSiteErrorsEng.AppendLine($"error num {nNumItem++}:");
                                                }
                                                _shaamWebSiteErrors.AppendLine(GetErrorStringInvoiceApprovalError(errorItem.message, 
                                                    errorItem.code, ConstDef.eOALanguageTypes.Hebrew));
                                                _shaamWebSiteErrorsEng.AppendLine(GetErrorStringInvoiceApprovalError(errorItem.message,
                                                    errorItem.code, ConstDef.eOALanguageTypes.English));
                                            }
                                            OAUtils.AddToLog("IRSOpenAPIService InvoiceApproval errors: "
                                                + _shaamWebSiteErrorsEng.ToString(),
                                                "E");
                                            return _lastError;
                                        }
                                    }
                                }
                                else
                                {
                                    // Retried like a bad status.
                                    _lastError = IRSOpenAPIServiceResult.ParseResponseError;
                                }
                            }
                            else
                            {
                                // Covers every status except 401, and a 200 with null content.
                                // Status text goes into both builders, and the httpCode,
                                // httpMessage and moreInformation fields go only to the log.
                                _lastError = IRSOpenAPIServiceResult.ShaamWebSiteReturnError;
                                string errorstr = GetErrorStringByStatusCode(response.StatusCode, ConstDef.eOALanguageTypes.English);
                                _shaamWebSiteErrors.Append(GetErrorStringByStatusCode(response.StatusCode, ConstDef.eOALanguageTypes.Hebrew));
                                _shaamWebSiteErrorsEng.Append(errorstr);
                                if (response.Content != null)
                                {
                                    IRSInvoiceApprovalHttpErrorResponse? invoiceApprovalErrorResponse = JsonConvert.DeserializeObject<
                                        IRSInvoiceApprovalHttpErrorResponse>(response.Content);
                                    if (invoiceApprovalErrorResponse != null)
                                    {
                                        if (!string.IsNullOrWhiteSpace(invoiceApprovalErrorResponse.httpCode))
                                        {
                                            errorstr += "code: " + invoiceApprovalErrorResponse.httpCode;
                                        }
                                        if (!string.IsNullOrWhiteSpace(invoiceApprovalErrorResponse.httpMessage))
                                        {
                                            errorstr += "httpMessage: " + invoiceApprovalErrorResponse.httpMessage;
                                        }
                                        if (!string.IsNullOrWhiteSpace(invoiceApprovalErrorResponse.moreInformation))
                                        {
                                            errorstr += "moreInformation: " + invoiceApprovalErrorResponse.moreInformation;
                                        }
                                        OAUtils.AddToLog("IRSOpenAPIService InvoiceApproval " + errorstr,
                                            "E");
                                    }
                                    else
                                    {
                                        // An empty body yields null here, replacing
                                        // ShaamWebSiteReturnError, and the loop tries again.
                                        _lastError = IRSOpenAPIServiceResult.ParseResponseError;
                                    }
                                }
                            }
                        }
                        else
                        {
                            _lastError = IRSOpenAPIServiceResult.ShaamWebSiteReturnNull;
                        }
                        // Runs after every attempt that did not return, the third included, so
                        // three failures add about 300 ms.
                        await Task.Delay(100);
                    }
                    while (retCount < 3);
                }
            }
            catch(Exception ex)
            {
                _lastError = IRSOpenAPIServiceResult.InvoiceApprovalError;
                OAUtils.AddToLog("IRSOpenAPIService InvoiceApproval ex: " + ex.Message, "E");
            }
            return _lastError;
        }

        /// <summary>
        /// English always gives the code and the server message. Hebrew has fixed texts for codes
        /// 431 to 439 and gives the code and message for any other code.
        /// </summary>
        private string GetErrorStringInvoiceApprovalError( string message, int code, ConstDef.eOALanguageTypes language)
        {
            if (language == ConstDef.eOALanguageTypes.English)
                return $"error code: {code} - error description: {message}";

            switch (code)
            {
                case 431:
                    return "מספר עוסק מורשה של החברה אינו תקין. קוד שגיאה 431";
                case 432:
                    return "מספר עוסק מורשה או ת.ז של לקוח אינו תקין. קוד שגיאה 432";
                case 433:
                    return "סוג החשבונית שגוי. קוד שגיאה 433";
                case 434:
                    return "תאריך החשבונית ישן מדי לאישור. קוד שגיאה 434";
                case 435:
                    return "תאריך החשבונית הוא יותר מחודש קדימה. קוד שגיאה 435";
                case 436:
                    return "סכום המע\"מ גדול מהמע\"מ. קוד שגיאה 436 המחושב";
                case 437:
                    return "סכום המע\"מ גדול מ-0. קוד שגיאה 437 ";
                case 438:
                    return "סכום החשבוניות אינו זהה לסכום החשבוניות בפועל. קוד שגיאה 438";
                case 439:
                    return "סכום החשבונית אינו יכול להיות שווה לאפס. קוד שגיאה 439";
                default:
                    return $"קוד שגיאה: {code} {message} : תיאור שגיאה ";
            }
        }
        /// <summary>
        /// Hebrew text for the common statuses. For 422 and 404 the Hebrew branch returns the same
        /// English text as GetErrorStringByStatusCodeEng. Other codes give the number and enum
        /// name, for example 503 and ServiceUnavailable.
        /// </summary>
        private string GetErrorStringByStatusCode(HttpStatusCode statusCode, ConstDef.eOALanguageTypes language)
        {
            if (language == ConstDef.eOALanguageTypes.English)
                return GetErrorStringByStatusCodeEng(statusCode);

            switch (statusCode)
            {
                case HttpStatusCode.Forbidden:
                    return "קוד שגיאה: 403 תיאור שגיאה: בעיית הרשאה לגישה לשרותי רשות המיסים";
                case HttpStatusCode.NotAcceptable:
                    return "קוד שגיאה: 406 תיאור שגיאה: שגיאת הרשאה, יש לוודא שבית העסק נרשם ברשות המיסים וקיבל אישור לכך, כמו כן יתכן ופרטי ההתחברות לרשות המיסים (טוקן)  המעודכנים בחברה זו אינם שייכים לחברה זו שעבורה אתם מבקשים מספר הקצאה, \r\n";
                case HttpStatusCode.InternalServerError:
                    return "קוד שגיאה: 500 תיאור שגיאה: בעיית שרת כללית ברשות המיסים";
                case HttpStatusCode.UnprocessableEntity:
                    return $"error code: {(int)statusCode} - error description: {statusCode.ToString()} - One or more of the parameters don’t match the schema. Check the JSON in swagger for specific error.";
                case HttpStatusCode.NotFound:
                    return $"error code: {(int)statusCode} - error description: {statusCode.ToString()} - No resources match requested URI. Check URI is correct.";
                default:
                    return $"קוד שגיאה: {(int)statusCode} {statusCode.ToString()} : תיאור שגיאה ";
            }
        }
        /// <summary>
        /// Each text starts with the numeric code and the enum name. For example, 500 gives "error
        /// code: 500 - error description: InternalServerError - A general server problem at the Tax
        /// Authority.".
        /// </summary>
        private string GetErrorStringByStatusCodeEng(HttpStatusCode statusCode)
        {
            switch (statusCode)
            {
                case HttpStatusCode.Forbidden:
                    return $"error code: {(int)statusCode} - error description: {statusCode.ToString()} - You don't have permission to access this service. Check permission for the service";
                case HttpStatusCode.NotAcceptable:
                    return $"error code: {(int)statusCode} - error description: {statusCode.ToString()} - Authorization error, you must make sure that the business is registered with the Tax Authority and received approval for this, also it is possible that the login details for the Tax Authority (token) updated in this company do not belong to this company for which you are requesting an allocation number";
                case HttpStatusCode.InternalServerError:
                    return $"error code: {(int)statusCode} - error description: {statusCode.ToString()} - A general server problem at the Tax Authority.";
                case HttpStatusCode.UnprocessableEntity:
                    return $"error code: {(int)statusCode} - error description: {statusCode.ToString()} - One or more of the parameters don’t match the schema. Check the JSON in swagger for specific error.";
                case HttpStatusCode.NotFound:
                    return $"error code: {(int)statusCode} - error description: {statusCode.ToString()} - No resources match requested URI. Check URI is correct.";
                default:
                    return $"error code: {(int)statusCode} - error description: {statusCode.ToString()}";
            }
        }
        /// <summary>
        /// Validates and encrypts the user ID, access token and refresh token into _irsFilePath,
        /// then keeps both tokens in memory. _lastError is not reset here, so a caller must reach
        /// this with it still Success. Any other value on entry skips every check and the write.
        /// An exception, or an existing file of another user ID (left as it is), gives TokenInvalid.
        /// </summary>
        public IRSOpenAPIServiceResult UpdateIRSOpenApiFile(string token, string refreshToken)
        {
            try
            {
                // The same empty and 20-character checks that the token exchanges apply, repeated
                // here because this method is public.
                if (string.IsNullOrWhiteSpace(token))
                {
                    _lastError = IRSOpenAPIServiceResult.AccessTokenReturnedIsEmpty;
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    if (token.Length < 20)
                    {
                        _lastError = IRSOpenAPIServiceResult.AccessTokenReturnedInvalid;
                    }
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    if (string.IsNullOrWhiteSpace(refreshToken))
                    {
                        _lastError = IRSOpenAPIServiceResult.RefreshTokenReturnedIsEmpty;
                    }
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    if (refreshToken.Length < 20)
                    {
                        _lastError = IRSOpenAPIServiceResult.RefreshTokenReturnedInvalid;
                    }
                }
                if (_lastError == IRSOpenAPIServiceResult.Success)
                {
                    StringBuilder sb = new StringBuilder();
                    String encryptedText;

                    // An existing file has its tokens replaced only when its first line is this
                    // user's ID. A mismatch is logged as invalid token info and leaves the file.
                    if (File.Exists(_irsFilePath))
                    {
                        FileStream FileStreamOpen = new FileStream(_irsFilePath, FileMode.Open);
                        using (BinaryReader BinaryReaderOpen = new BinaryReader(FileStreamOpen))
                        {
                            // BinaryReader.ReadString reads one length-prefixed string, the format
                            // BinaryWriter.Write(string) produces further down.
                            string encryptedStr = BinaryReaderOpen.ReadString();
                            FileStreamOpen.Close();

                            // Line format after decryption: user ID, then access token, then
                            // refresh token, each ended by AppendLine's Environment.NewLine.
                            string[] tokenInfoArr =
                                OAUtils.Decrypt(encryptedStr, _irsKey).Split(Environment.NewLine);
                            bool tokenInfoFinded = false;
                            // The rewrite branch ends all three lines with a newline, so splitting
                            // gives four parts with an empty last one. The new-file branch gives
                            // three parts. Both pass the check of at least three.
                            if (tokenInfoArr.Length >= 3)
                            {
                                // int.Parse throws on a non-numeric first line, and the catch
                                // turns that into TokenInvalid.
                                if (int.Parse(tokenInfoArr[0]) == _userID)
                                {
                                    sb.AppendLine(_userID.ToString());
                                    sb.AppendLine(token);
                                    sb.AppendLine(refreshToken);
                                    tokenInfoFinded = true;
                                }
                            }
                            if (!tokenInfoFinded)
                            {
                                _lastError = IRSOpenAPIServiceResult.TokenInvalid;
                                OAUtils.AddToLog("file tokeninfo invalid", "E");
                            }
                        }
                    }
                    else
                    {
                        // The refresh token is written without a trailing newline, so the
                        // decrypted text splits into exactly three parts.
                        sb.AppendLine(_userID.ToString());
                        sb.AppendLine(token);
                        sb.Append(refreshToken);
                    }

                    if (_lastError == IRSOpenAPIServiceResult.Success)
                    {
                        // FileMode.Create replaces any existing file. It is reached only while
                        // _lastError is Success, so a user ID mismatch leaves the file untouched.
                        FileStream FileStreamCreate = new FileStream(_irsFilePath, FileMode.Create);
                        BinaryWriter BinaryWriterCreate = new BinaryWriter(FileStreamCreate);
                        encryptedText = OAUtils.Encrypt(sb.ToString(), _irsKey);
                        BinaryWriterCreate.Write(encryptedText);
                        BinaryWriterCreate.Close();
                        FileStreamCreate.Close();
                    }
                }
                // The memory copies change whenever no exception occurred, including after a
                // failed check or a user ID mismatch.
                _irsAccessToken = token;
                _irsRefreshToken = refreshToken;

            }
            catch (Exception ex)
            {
                _lastError = IRSOpenAPIServiceResult.TokenInvalid;
                OAUtils.AddToLog("IRSOpenAPIService UpdateIRSOpenApiFile Exception :" + ex.Message, "E");
            }

            return _lastError;
        }

        /// <summary>
        /// Loads this user's tokens from the encrypted file. A missing file, a different user ID,
        /// an access token of fewer than 20 characters, or any read, decrypt or parse exception all
        /// return OpenLoginToShaam. That result means a browser login is needed.
        /// </summary>
        private IRSOpenAPIServiceResult GetIRSTokenFromFile()
        {
            try
            {

                bool tokenInfoFinded = false;
                if (System.IO.File.Exists(_irsFilePath))
                {
                    FileStream FileStreamOpen = new FileStream(_irsFilePath, FileMode.Open);
                    using (BinaryReader BinaryReaderOpen = new BinaryReader(FileStreamOpen))
                    {
                        String encryptedStr = BinaryReaderOpen.ReadString();
                        FileStreamOpen.Close();

                        // Index 1 holds the access token and index 2 the refresh token, matching
                        // the order UpdateIRSOpenApiFile writes them.
                        string[] tokenInfoArr = OAUtils.Decrypt(encryptedStr, _irsKey).Split(Environment.NewLine);
                        if (tokenInfoArr.Length >= 3)
                        {
                            if (int.Parse(tokenInfoArr[0]) == _userID)
                            {
                                // Both fields are overwritten before the length check, so a short
                                // access token still replaces the in-memory values even though the
                                // result is OpenLoginToShaam. The refresh token is not checked
                                // here; GetLongTimeTokenByRefreshToken checks its length later.
                                _irsAccessToken = tokenInfoArr[1];
                                _irsRefreshToken = tokenInfoArr[2];
                                // At least 20 characters, as the write-side checks require.
                                if (_irsAccessToken != null && _irsAccessToken.Length >= 20)
                                {
                                    tokenInfoFinded = true;
                                }
                            }
                        }
                    }
                }
                if (!tokenInfoFinded)
                {
                    OAUtils.AddToLog("IRSOpenAPIService GetIRSTokenFromFile not found", "E");
                    return IRSOpenAPIServiceResult.OpenLoginToShaam;
                }
            }
            catch (Exception ex)
            {
                OAUtils.AddToLog("IRSOpenAPIService GetIRSTokenFromFile Exception :" + ex.Message, "E");
                return IRSOpenAPIServiceResult.OpenLoginToShaam;
            }

            // Reached only when tokenInfoFinded is true, that is, when the file matched this user
            // and held a long enough access token.
            return IRSOpenAPIServiceResult.Success;
        }
    }
}
