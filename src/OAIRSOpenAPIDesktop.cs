/*
 * A console entry point that reads one packed parameter string, checks it into the shared static
 * OALocalParams, and then runs one of two actions. Action 1 opens the tax service login page in
 * the default browser, waits for a local listener to receive the redirect, and exchanges the
 * returned authorization code for a long-lived token. Action 2 sends an invoice approval request
 * and keeps the confirmation number it gets back. ParseAndCheckValidationOALocalParams must run
 * before either action, because it creates the parameter object that the action validators fill
 * and the service calls read. Every path that gets past the first checks ends by writing
 * resultToOALocal through WrithResultToOALocal.
 */
using System.Diagnostics;
using JalnoRel.OAIRSOpenAPIDesktop.Services;
using static JalnoRel.OAIRSOpenAPIDesktop.Services.OALocalData;
using static JalnoRel.OAIRSOpenAPIDesktop.Services.ConstDef;
using static JalnoRel.OAIRSOpenAPIDesktop.Services.OAUtils;

namespace JalnoRel.OAIRSOpenApiDesktop
{
    public class OAIRSOpenApiDesktop
    {
        /// <summary>
        /// Parameters shared by all methods here. It is null until
        /// ParseAndCheckValidationOALocalParams creates it, and the two public action validators
        /// assume that has already happened.
        /// </summary>
        static private OALocalParams oALocalParams;
        /// <summary>
        /// The single outcome written to the result file. Main sets it on its own errors, and
        /// GetLongTimeTokenByAuthorizationCode or InvoiceApproval set it on their success or
        /// failure.
        /// </summary>
        static private ResultToOALocal resultToOALocal;

        public static void Main(string[] args)
        {
            // All three paths come from the working directory, not the executable's folder, so
            // where these files land depends on the directory the caller launches the program
            // from.
            SetLogFilePath(Directory.GetCurrentDirectory(), $@"JalnoRel_log.txt");
            SetResultFilePath(Directory.GetCurrentDirectory(), "Result.txt");
            SetJalnoRelFilePath(Directory.GetCurrentDirectory());
           
            AddToLog($"IRSOpenApi Version: {ConstDef.Version}", "D");
            // This runs before any parameter checks, so it happens even when the run then stops on
            // missing parameters.
            RemoveResultToOALocalFile();

            // Only args[0] is read and any further arguments are ignored. The early returns here
            // skip Environment.Exit, so the process ends when Main returns.
            if (args.Length < 1 || args[0] == null)
            {
                AddToLog("Missing parameters", "E");
                resultToOALocal = new ResultToOALocal(eStatusResultToOALocal.InValidOrMissingParameters);
                WrithResultToOALocal(resultToOALocal);
                return;
            }

            // Every parameter is packed into this one argument; the keys read from the dictionary
            // afterwards are ATP, CNM, VERT, BN, CSVN, ACID, ACT, ACRN, ACRD, ACCD, ACABD, ACPA,
            // ACTA, ACVA, ACD, CSID and ACAC.
            var dictionaryParameters = ParseStringParametersToDictionary(args[0]);
            if (dictionaryParameters == null ) 
            {
                AddToLog("Missing parameters dictionaryParameters null", "E");
                resultToOALocal = new ResultToOALocal(eStatusResultToOALocal.InValidOrMissingParameters);
                WrithResultToOALocal(resultToOALocal);
                return ;
            }

            // Each specific problem has already been logged by the validators, so the result file
            // only gets the generic InValidOrMissingParameters status.
            if (!ParseAndCheckValidationOALocalParams(dictionaryParameters))
            {
                resultToOALocal = new ResultToOALocal(eStatusResultToOALocal.InValidOrMissingParameters);
                WrithResultToOALocal(resultToOALocal);
                return;
            }
            // CompanyNumber is set here because both action validators return false when CNM is
            // missing or not an integer, so validation fails before this line is reached.
            SetJalnoRelFileDATName(oALocalParams.CompanyNumber);
            switch (oALocalParams.OAActionType)
            {
                case 1:
                    // The service used to build the login URI is disposed before the listener
                    // starts; the token exchange later creates its own service instance.
                    LoginToShaamUsingWebBrowser();

                    //initializing AccessToken &Expires In from WebBrowser and after that get TokenInformation by GetLongTimeTokenByAuthorizationCode
                    // Task.Run turns a listener that cannot start (e.g. port 3039 in use) into a
                    // faulted task instead of an unhandled exception.
                    Task listenerTask = Task.Run(HttpServer.Listener);
                    // The listener task is polled once a second on the main thread rather than
                    // awaited, because Main is synchronous. The loop only ends when the task
                    // finishes, whether it succeeded, faulted or was cancelled.
                    while (!listenerTask.IsCompleted)
                    {
                        Thread.Sleep(1000);
                    }
                    // A faulted or cancelled listener task goes to the ListenerError branch.
                    if (listenerTask.IsCompletedSuccessfully)
                    {
                        string codeUrl = HttpServer.GetCodeUrl();
                        // HttpServer.GetCodeUrl returns the full callback URL, or null when the
                        // listener stopped without one; the authorization code is everything after
                        // "?code=", so any further query parameters after it stay attached to the
                        // code. For example "/?code=abc123" gives "abc123", and the 6 skipped
                        // characters are the length of "?code=".
                        int startToken = codeUrl?.IndexOf("?code=") ?? -1;
                        if (startToken != -1)
                        {
                            // GetLongTimeTokenByAuthorizationCode sets resultToOALocal itself on
                            // both success and failure, so this branch assigns nothing here.
                            GetLongTimeTokenByAuthorizationCode(codeUrl.Substring(startToken + 6));
                        }
                        else
                        {
                            AddToLog("ParseAuthorizationCodeError", "E");
                            // No token exchange is attempted when the callback URL has no code.
                            resultToOALocal = new ResultToOALocal(eStatusResultToOALocal.ParseAuthorizationCodeError);
                        }
                    }
                    else
                    {
                        AddToLog("ListenerError", "E");
                        resultToOALocal = new ResultToOALocal(eStatusResultToOALocal.ListenerError);
                    }
                    break;

                case 2:
                    // Calling the async method starts it at once. Any exception it throws, even
                    // one before its first await, is stored in the returned task and not thrown at
                    // this line.
                    Task tInvoiceApprovalTask = InvoiceApproval();
                    // This is a plain blocking poll. A console app has no synchronization context,
                    // so the code after the await inside InvoiceApproval continues on a
                    // thread-pool thread, and blocking the main thread here does not stop it.
                    while (!tInvoiceApprovalTask.IsCompleted)
                    {
                        Thread.Sleep(500);
                    }
                    // A task that completes normally has already set resultToOALocal, including
                    // when the service reported a failure. Only a faulted or cancelled task
                    // reaches this branch, and it replaces that result.
                    if (!tInvoiceApprovalTask.IsCompletedSuccessfully)
                    {
                        // GetBaseException unwraps the task's AggregateException down to the
                        // innermost exception, so the log shows the underlying message. The ?.
                        // guards the cancelled case, where Exception is null.
                        AddToLog("ErrorInvoiceApprovalProcess ex: " + tInvoiceApprovalTask.Exception?.GetBaseException().Message, "E");
                        resultToOALocal = new ResultToOALocal(eStatusResultToOALocal.ErrorInvoiceApprovalProcess);
                    }
                    break;

                default:
                    break;
            }

            WrithResultToOALocal(resultToOALocal);
            // The exit code is 0 whatever happened, so callers learn the outcome only from the
            // result file. Environment.Exit also ends the process even if other foreground threads
            // are still running.
            Environment.Exit(0);


        }

        /// <summary>
        /// Each call creates a new OALocalParams and drops any earlier values. ATP must parse as an
        /// integer, and only 1 or 2 lead to an action validator; any other number is logged and
        /// returns false.
        /// </summary>
        public static bool ParseAndCheckValidationOALocalParams(Dictionary<string, string> dictionaryParameters)
        {
            bool isError = false;
            oALocalParams = new OALocalParams();
            if (dictionaryParameters.TryGetValue("ATP", out var strOaActionType))
            {
                if (int.TryParse(strOaActionType, out int nOaActionType))
                    oALocalParams.OAActionType = nOaActionType;
                else
                {
                    isError = true;
                    AddToLog("OAActionType invalid", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("OAActionType missing", "E");
            }
            // A missing or non-numeric ATP returns false here, before any action-specific field is
            // read.
            if (isError) return !isError;

            switch (oALocalParams.OAActionType)
            {
                case 1:
                    return ParseAndCheckValidationForLoginToIRS(dictionaryParameters);

                case 2:
                    return ParseAndCheckValidationForInvoiceApproval(dictionaryParameters);

                default:
                    AddToLog($"OAActionType invalid : {nameof(oALocalParams)}.{nameof(oALocalParams.OAActionType)} = {oALocalParams.OAActionType}", "E");
                    return false;
            }
        }

        /// <summary>
        /// CNM is required and must parse as an integer. VERT is optional: a missing or non-numeric
        /// value is ignored without an error, and a parsed value is stored.
        /// </summary>
        static public bool ParseAndCheckValidationForLoginToIRS(Dictionary<string, string> dictionaryParameters)
        {
            bool isError = false;
            if (dictionaryParameters.TryGetValue("CNM", out var strCompanyNumber))
            {
                if (int.TryParse(strCompanyNumber, out int nCompanyNumber))
                    oALocalParams.CompanyNumber = nCompanyNumber;
                else
                {
                    isError = true;
                    AddToLog("CompanyNumber invalid", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("CompanyNumber missing", "E");
            }


            if (dictionaryParameters.TryGetValue("VERT", out var strVersionType) 
                && int.TryParse(strVersionType, out int nVersionType))
            {
                oALocalParams.versionType = nVersionType;
                // Only version type 1 turns on the global debug flag. The flag is set during
                // validation, so it stays on even if another field makes validation fail.
                if (nVersionType == 1)
                    ConstDef.IsDebugVer = true;
            }

            return !isError;
        }
        /// <summary>
        /// Each field is checked on its own and isError only builds up, so one run logs every bad
        /// or missing field instead of stopping at the first. Values are stored as they parse,
        /// which means a failed validation can still leave some fields filled in.
        /// </summary>
        static public bool ParseAndCheckValidationForInvoiceApproval(Dictionary<string, string> dictionaryParameters)
        {
            bool isError = false;

            if (dictionaryParameters.TryGetValue("CNM", out var strCompanyNumber))
            {
                if (int.TryParse(strCompanyNumber, out int nCompanyNumber))
                    oALocalParams.CompanyNumber = nCompanyNumber;
                else
                {
                    isError = true;
                    AddToLog("CompanyNumber invalid", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("CompanyNumber missing", "E");
            }


            if (dictionaryParameters.TryGetValue("VERT", out var strVersionType)
                && int.TryParse(strVersionType, out int nVersionType))
            {
                oALocalParams.versionType = nVersionType;
                if (nVersionType == 1)
                    ConstDef.IsDebugVer = true;
            }

            // BN must be present, not blank, and pass CheckPIDOrBIDNunberValidation. The value is
            // stored before the check, so an invalid number is still kept in the parameters.
            if (dictionaryParameters.TryGetValue("BN", out var strBusinesIDNumber)
                    && !string.IsNullOrWhiteSpace(strBusinesIDNumber))
            {
                oALocalParams.BusinessBIDNumber = strBusinesIDNumber;

                if (!CheckValidation.CheckPIDOrBIDNunberValidation(strBusinesIDNumber))
                {
                    isError = true;
                    AddToLog("BusinessBIDNumber invalid", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("BusinessBIDNumber missing", "E");
            }

            // CSVN must meet the same presence and number checks as BN.
            if (dictionaryParameters.TryGetValue("CSVN", out var strCustomerVatNumber)
                    && !string.IsNullOrWhiteSpace(strCustomerVatNumber))
            {
                oALocalParams.CustomerVatNumber = strCustomerVatNumber;
                if (!CheckValidation.CheckPIDOrBIDNunberValidation(strCustomerVatNumber))
                {
                    isError = true;
                    AddToLog("CustomerVatNumber invalid", "E");
                }
                else if (oALocalParams.CustomerVatNumber.Trim() == oALocalParams.BusinessBIDNumber?.Trim())
                {
                    AddToLog($"CustomerVatNumber cannot be the same as BusinessIDNumber", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("CustomerVatNumber missing", "E");
            }

            // ACID must be a positive integer, so "0" or "-3" is rejected the same way as text
            // that does not parse.
            if (dictionaryParameters.TryGetValue("ACID", out var strAccDocID)
                    && !string.IsNullOrWhiteSpace(strAccDocID))
            {
                if (int.TryParse(strAccDocID, out int nAccDocID) && nAccDocID > 0)
                    oALocalParams.AccDocID = nAccDocID;
                else
                {
                    isError = true;
                    AddToLog("AccDocID invalid", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("AccDocID missing", "E");
            }

            // ACT is the local document type as an integer. The cast to TDocumentTypes accepts any
            // integer, so the real range check is CheckInvoiceApprovalInvoiceType on the mapped
            // IRS code. The error log shows both the local and the mapped value.
            if (dictionaryParameters.TryGetValue("ACT", out var strTypeAccDoc)
                    && !string.IsNullOrWhiteSpace(strTypeAccDoc))
            {
                if (int.TryParse(strTypeAccDoc, out int nOALocalTypeAccDoc))
                {
                    oALocalParams.AccDocType =  GetIRSCodeAccDocByOALocalDocType((TDocumentTypes)nOALocalTypeAccDoc);
                    if (!IRSOpenAPIService.CheckInvoiceApprovalInvoiceType(oALocalParams.AccDocType))
                    {
                        isError = true;
                        AddToLog($"AccDocType invalid oaLocalDocType = {nOALocalTypeAccDoc} , IrsCode = {oALocalParams.AccDocType}", "E");
                    }
                }
                else
                {
                    isError = true;
                    AddToLog("AccDocType invalid,  Convert to int error", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("AccDocType missing", "E");
            }

            // ACRN only has to be present. Unlike the other fields, an empty or whitespace value
            // is accepted and stored.
            if (dictionaryParameters.TryGetValue("ACRN", out var strAccDocRefNumber))
            {
                oALocalParams.AccDocRefNumber = strAccDocRefNumber;
            }
            else
            {
                isError = true;
                AddToLog("AccDocRefNumber missing", "E");
            }

            // The format has a two-digit day, a two-digit month and a four-digit year with no
            // separators. ParseExact throws on any other shape, and the catch turns that into a
            // logged error. The null provider makes it use the current culture.
            if (dictionaryParameters.TryGetValue("ACRD", out var strAccDocRefDate)
                    && !string.IsNullOrWhiteSpace(strAccDocRefDate))
            {
                try
                {

                    oALocalParams.AccDocRefDate = DateTime.ParseExact(strAccDocRefDate, "ddMMyyyy", null);
                    // The cutoff is today minus one year, and the comparison is strict, so a date
                    // exactly one year back passes and one day earlier fails. No upper bound is
                    // checked, so future dates pass.
                    if (oALocalParams.AccDocRefDate < DateTime.Today.AddYears(-1))
                    {
                        isError= true;
                        AddToLog("AccDocRefDate invalid : date old", "E");
                    }
                }
                catch
                {
                    isError = true;
                    AddToLog("AccDocRefDate invalid : convert to date error", "E");
                }
                
            }
            else
            {
                isError = true;
                AddToLog("AccDocRefDate missing", "E");
            }

            if (dictionaryParameters.TryGetValue("ACCD", out var strAccDocCreateDate)
                    && !string.IsNullOrWhiteSpace(strAccDocCreateDate))
            {
                try
                {
                    // The create date follows the same format and the same one-year cutoff as the
                    // reference date.
                    oALocalParams.AccDocCreateDate = DateTime.ParseExact(strAccDocCreateDate, "ddMMyyyy", null);
                    if (oALocalParams.AccDocCreateDate < DateTime.Today.AddYears(-1))
                    {
                        isError = true;
                        AddToLog("AccDocCreateDate invalid : date old", "E");
                    }
                }
                catch
                {
                    isError = true;
                    AddToLog("AccDocCreateDate invalid : convert to date error", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("AccDocCreateDate missing", "E");
            }

            // The amount is parsed with the current culture's number format. It must be greater
            // than zero, so "0" and "-10" both fail with the "invalid zero" message.
            if (dictionaryParameters.TryGetValue("ACABD", out var strAccDocAmountBeforeDiscount)
                    && !string.IsNullOrWhiteSpace(strAccDocAmountBeforeDiscount))
            {
                if (decimal.TryParse(strAccDocAmountBeforeDiscount, out decimal AccDocAmountBeforeDiscount))
                {
                    oALocalParams.AccDocAmountBeforeDiscount = AccDocAmountBeforeDiscount;
                    if (oALocalParams.AccDocAmountBeforeDiscount <= decimal.Zero)
                    {
                        isError = true;
                        AddToLog("AccDocAmountBeforeDiscount invalid zero", "E");
                    }
                }
                else
                {
                    isError = true;
                    AddToLog("AccDocAmountBeforeDiscount invalid : convert to decimal error", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("AccDocAmountBeforeDiscount missing", "E");
            }

            // The payments amount has the same parse-and-positive rule as the amount before
            // discount.
            if (dictionaryParameters.TryGetValue("ACPA", out var strAccDocPaymentsAmount)
                    && !string.IsNullOrWhiteSpace(strAccDocPaymentsAmount))
            {
                    if (decimal.TryParse(strAccDocPaymentsAmount, out decimal AccDocPaymentsAmount))
                    {
                        oALocalParams.AccDocPaymentsAmount = AccDocPaymentsAmount;
                        if (oALocalParams.AccDocPaymentsAmount <= decimal.Zero)
                        {
                            isError = true;
                            AddToLog("AccDocPaymentsAmount invalid zero", "E");
                        } 
                    }
                    else
                    {
                        isError = true;
                        AddToLog("AccDocPaymentsAmount invalid : convert to decimal error", "E");
                    }
            }
            else
            {
                isError = true;
                AddToLog("AccDocPaymentsAmount missing", "E");
            }

            // The total amount must also parse and be greater than zero.
            if (dictionaryParameters.TryGetValue("ACTA", out var strAccDocTotalAmount)
                    && !string.IsNullOrWhiteSpace(strAccDocTotalAmount))
            {
                if (decimal.TryParse(strAccDocTotalAmount, out decimal AccDocTotalAmount))
                {
                    oALocalParams.AccDocTotalAmount = AccDocTotalAmount;
                    if (oALocalParams.AccDocTotalAmount <= decimal.Zero)
                    {
                        isError = true;
                        AddToLog("AccDocTotalAmount invalid zero", "E");
                    }
                }
                else
                {
                    isError = true;
                    AddToLog("AccDocTotalAmount invalid : convert to decimal error", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("AccDocTotalAmount missing", "E");
            }

            // The VAT amount must parse and be greater than zero, so a document with zero VAT
            // fails validation.
            if (dictionaryParameters.TryGetValue("ACVA", out var strAccDocVatAmount)
                 && !string.IsNullOrWhiteSpace(strAccDocVatAmount))
            {
                if (decimal.TryParse(strAccDocVatAmount, out decimal AccDocVatAmount))
                {
                    oALocalParams.AccDocVatAmount = AccDocVatAmount;
                    if (oALocalParams.AccDocVatAmount <= decimal.Zero)
                    {
                        isError = true;
                        AddToLog("AccDocVatAmount invalid zero", "E");
                    }
                }
                else
                {
                    isError = true;
                    AddToLog("AccDocVatAmount invalid : convert to decimal error", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("AccDocVatAmount missing", "E");
            }

            // The discount only has to parse as a decimal. Zero and negative values are accepted,
            // unlike the other amounts.
            if (dictionaryParameters.TryGetValue("ACD", out var strAccDocDiscount)
                 && !string.IsNullOrWhiteSpace(strAccDocDiscount))
            {
                if (decimal.TryParse(strAccDocDiscount, out decimal AccDocDiscount))
                {
                    oALocalParams.AccDocDiscount = AccDocDiscount;
                }
                else
                {
                    isError = true;
                    AddToLog("AccDocDiscount invalid : convert to decimal error", "E");
                }
            }
            else
            {
                isError = true;
                AddToLog("AccDocDiscount missing", "E");
            }

            // CSID is optional and never sets isError. It is stored only when it is a positive
            // integer; otherwise CustomerID keeps its default.
            if (dictionaryParameters.TryGetValue("CSID", out var strCustomerID)
                  && int.TryParse(strCustomerID, out int nCustomerID)
                  && nCustomerID > 0 )
            {
                    oALocalParams.CustomerID = nCustomerID;
            }

            // ACAC is optional, and any integer, including zero or a negative value, is stored as
            // it is.
            if (dictionaryParameters.TryGetValue("ACAC", out var strAccDocAction)
                && int.TryParse(strAccDocAction, out int nAccDocAction))
                oALocalParams.AccDocAction = nAccDocAction;


            return !isError;
        }

        /// <summary>
        /// Builds a service from the client ID, properties, redirect URI, company number and local
        /// DAT file path, and trades the authorization code for a token. On failure the result file
        /// gets the Hebrew result text and the log gets the English one. The using block disposes
        /// the service on every path, including exceptions.
        /// </summary>
        static private void GetLongTimeTokenByAuthorizationCode(string authorizationCode)
        {
            using (IRSOpenAPIService service = new IRSOpenAPIService(GetOALocalIRSClientID()
                                                                        , SetProperty(), OALocalIRSRedirectUri
                                                                        , oALocalParams.CompanyNumber
                                                                        , GetJalnoRelFileDATPath()
                                                                        , SetPaymentDate(16)))
            {



                // The Success start value only feeds the first log line; the real result comes
                // from the next call.
                IRSOpenAPIService.IRSOpenAPIServiceResult result = IRSOpenAPIService.IRSOpenAPIServiceResult.Success;

                AddToLog($"GetLongTimeTokenByAuthorizationCode- 1 {result}");

                result = service.GetLongTimeTokenByAuthorizationCode(authorizationCode);

                AddToLog($"GetLongTimeTokenByAuthorizationCode- 2 {result}");

                if (result == IRSOpenAPIService.IRSOpenAPIServiceResult.Success)
                {
                    resultToOALocal = new ResultToOALocal(eStatusResultToOALocal.Success);
                    AddToLog("GetLongTimeTokenByAuthorizationCode success", "D");
                }
                else
                {
                    resultToOALocal = new ResultToOALocal(eStatusResultToOALocal.ErrorGetLongTimeTokenByAuthorizationCodeProcess, service.GetResultStr(eOALanguageTypes.Hebrew));
                    AddToLog("GetLongTimeTokenByAuthorizationCode: ResultStr-" + service.GetResultStr(eOALanguageTypes.English), "E");
                }
            }
        }


        /// <summary>
        /// Runs three stages, and each one happens only if the previous result is Success: record
        /// the request in the service, await the approval call, then read the confirmation number.
        /// result starts as Success, so the first stage always runs. A failure at any stage drops
        /// to the else branch with the service's result text.
        /// </summary>
        static async private Task InvoiceApproval()
        {
            AddToLog($"InvoiceApproval- 1");
            using (IRSOpenAPIService service = new IRSOpenAPIService(GetOALocalIRSClientID()
                                                                        , SetProperty(), OALocalIRSRedirectUri
                                                                        , oALocalParams.CompanyNumber
                                                                        , GetJalnoRelFileDATPath()
                                                                        , SetPaymentDate(16)))
            {
                IRSOpenAPIService.IRSOpenAPIServiceResult result = IRSOpenAPIService.IRSOpenAPIServiceResult.Success;
                AddToLog($"InvoiceApproval- 2 {result}");

                if (result == IRSOpenAPIService.IRSOpenAPIServiceResult.Success)
                {
                    result = service.InsertInvoiceApprovalRequest(oALocalParams.AccDocID.ToString()
                                                                            , oALocalParams.AccDocType
                                                                            , oALocalParams.BusinessBIDNumber
                                                                            , oALocalParams.AccDocRefDate
                                                                            , oALocalParams.AccDocCreateDate
                                                                            , oALocalParams.AccDocAmountBeforeDiscount
                                                                            , oALocalParams.AccDocDiscount
                                                                            , oALocalParams.AccDocTotalAmount
                                                                            , oALocalParams.AccDocPaymentsAmount
                                                                            , oALocalParams.AccDocVatAmount
                                                                            , oALocalParams.CustomerVatNumber, oALocalParams.AccDocRefNumber
                                                                            , OALocalAccountingSoftwareNumber
                                                                            , oALocalParams.AccDocAction);
                    AddToLog($"InvoiceApproval- 3 {result}");
                }

                if (result == IRSOpenAPIService.IRSOpenAPIServiceResult.Success)
                {


                    result = await service.InvoiceApproval(0);
                    AddToLog($"InvoiceApproval- 4 {result}");
                }

                if (result == IRSOpenAPIService.IRSOpenAPIServiceResult.Success)
                {
                    // The response is only read after every stage has succeeded, so a failed
                    // approval never reaches Confirmation_Number.
                    string confirmationNumber = service.GetInvoiceApprovalResponse().Confirmation_Number;
                    resultToOALocal = new ResultToOALocal(eStatusResultToOALocal.Success, confirmationNumber);
                    AddToLog("GetInvoiceApproval success: confirmationNumber-" + confirmationNumber, "D");
                }
                else
                {
                    resultToOALocal = new ResultToOALocal(eStatusResultToOALocal.ErrorInvoiceApprovalProcess, service.GetResultStr(eOALanguageTypes.Hebrew));
                    AddToLog("ErrorInvoiceApprovalProcess: ResultStr-" + service.GetResultStr(eOALanguageTypes.English), "E");
                }
            }
        }

        /// <summary>
        /// Builds the login URI and hands it to the shell. UseShellExecute must be true for a URL
        /// to open in the default browser, because .NET Core defaults it to false. Process.Start
        /// returns at once without waiting for the user to log in; Main then waits on the listener.
        /// </summary>
        static private void LoginToShaamUsingWebBrowser()
        {
            using (IRSOpenAPIService service = new IRSOpenAPIService(GetOALocalIRSClientID()
                                                                        , SetProperty(), OALocalIRSRedirectUri, oALocalParams.CompanyNumber
                                                                        , GetJalnoRelFileDATPath()
                                                                        , SetPaymentDate(16)))
            {
                string uri = service.GetUriForLoginToShaamUsingWebBrowser();

                ProcessStartInfo psInfo = new ProcessStartInfo()
                {
                    UseShellExecute = true,
                    FileName = uri
                };
                System.Diagnostics.Process.Start(psInfo);
            }
        }
    }
}
