namespace JalnoRel.OAIRSOpenAPIDesktop.Services
{
    using System;
    using System.ComponentModel.DataAnnotations;

    public static class OALocalData
    {
        //***************************************************************************
        /// <summary>
        /// מחלקת פרמטרים של מכונת לקוח
        /// </summary>   
        public class OALocalParams
        {
#nullable enable
            /// <summary>
            /// OAActionType and AccDocType are plain ints, so values outside the listed codes are
            /// accepted without error.
            /// </summary>
            public int OAActionType { get; set; }           // 0-ביצוע וקבלת טוקן, 1-ביצוע בלבד 
            public int CompanyNumber { get; set; }
            public int versionType { get; set; }            // 0-icgeneral  1-icsales
            public string? BusinessBIDNumber { get; set; }
            public int CustomerID { get; set; }
            public string? CustomerVatNumber { get; set; }
            public int AccDocID { get; set; }
            /// <summary>
            /// The numeric codes listed here follow the order of TDocumentTypes, so value 11
            /// matches dtDonation; inserting a member into the enum shifts every later code.
            /// </summary>
            public int AccDocType { get; set; }             // 0-דרישת תשלום, 1-חשבונית מס, 2-קבלה, 3-חשבונית מס זיכוי, 4-הצעת מחיר, 
                // 5-שטר משלוח, 6-חשבונית מס עסקת חבילה, 7-החזרה, 8-הזמנה, 9-נאמנות, 10-זיכוי עסקת חבילה, 11-תרומה, 12-חשבונית קניה, 13-חשבונית קניה זיכוי.
            public string? AccDocRefNumber { get; set; }
            /// <summary>
            /// DateTime is a value type, so an unset date reads as DateTime.MinValue rather than
            /// null.
            /// </summary>
            public DateTime AccDocRefDate { get; set; }
            public DateTime AccDocCreateDate { get; set; }
            public decimal AccDocAmountBeforeDiscount { get; set; } = 0;
            public decimal AccDocDiscount { get; set; } = 0;
            public decimal AccDocPaymentsAmount { get; set; } = 0;
            public decimal AccDocVatAmount { get; set; } = 0;
            public decimal AccDocTotalAmount { get; set; } = 0;
            public int AccDocAction { get; set; }           // 1-עסקה רגילה, 2-עסקה רגילה בהמתנה לאישור, 3-עסקה חלופית, 4-עסקה חלופית בהמתנה לאישור, 5-עסקת חבילה במסגרת התקנות, 6-עסקת חבילה במסגרת הפטור
#nullable disable
        }

        /// <summary>
        /// מחלקת תוצאה המוחזרת למערכת המקומית
        /// </summary>   
        public class ResultToOALocal
        {
#nullable enable
            public eStatusResultToOALocal StatusResultToOALocal { get; set; }
            public string? ConfirmationNumberOrErrorDescription { get; set; }
            /// <summary>
            /// The description defaults to "", so a success result built with only the status
            /// carries an empty string, not null.
            /// </summary>
            public ResultToOALocal(eStatusResultToOALocal statusResultToOALocal, string confirmationNumberOrErrorDescription = "")
            {
                StatusResultToOALocal = statusResultToOALocal;
                ConfirmationNumberOrErrorDescription = confirmationNumberOrErrorDescription;
            }
#nullable disable
        }

        //***************************************************************************
        /// <summary>
        /// רשימת סוגי מסמכים
        /// </summary>
        public enum TDocumentTypes
        {
            /// <summary>
            /// Members after the first take consecutive values, so dtLast equals the number of real
            /// types (14) and works as an upper bound.
            /// </summary>
            dtInvoiceReceipt = 0,
            dtInvoice,
            dtReceipt,
            dtInvoiceCredit,
            dtProposal,
            dtShipmentInvoice,
            dtInvoiceDeal,
            dtReturnInvoice,
            dtOrder,
            dtTrustReceipt,
            dtInvoiceDealCredit,
            dtDonation,
            dtPurchaseInvoice,
            dtPurchaseInvoiceCredit,
            dtLast
        }

        public enum eStatusResultToOALocal
        {
            /// <summary>
            /// Success is fixed at 0 and the rest count upward, so the local system reads any
            /// nonzero value as a failure; reordering members changes the codes it receives.
            /// </summary>
            Success = 0,
            ErrorGetLongTimeTokenByAuthorizationCodeProcess,
            InValidOrMissingParameters, 
            ListenerError, 
            ParseAuthorizationCodeError,
            ErrorInvoiceApprovalProcess,
            Last
        }
    }
}
