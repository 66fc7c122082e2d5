/*
 * Groups property-only types that describe request and response bodies for a remote service:
 * getting a long-lived token, approving an invoice and reading its details, collecting
 * confirmation numbers for alternative-transaction invoices, and reporting a donation with its
 * checks. None of the types holds logic; they only carry values. Invoice approval has one success
 * type and three error types, so whoever reads a reply must pick the type that matches the body it
 * received. Members start as empty strings, zeros, empty lists or new nested objects, except the
 * two nullable strings in the invalid-approval error type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace JalnoRel.OAIRSOpenAPIDesktop.Services
{
    /// <summary>
    /// A static container only: the nested classes are reached as IRSOpenApiData.IRSInvoice and so
    /// on, and the outer class holds no state of its own.
    /// </summary>
    public static class IRSOpenApiData
    {
        //***************************************************************************
        /// <summary>
        /// מחלקת טוקן לטווח זמן ארוך - ניתן לחדש עוד 5 פעמים
        /// </summary>
        public class IRSLongTimeTokenResponse
        {
#nullable enable

            /// <summary>
            /// The nullable context is switched on inside each class, so every non-nullable string
            /// gets an empty-string initializer; removing one brings a warning that the property
            /// may be left null after construction.
            /// </summary>
            public string token_type { get; set; } = "";
            public string access_token { get; set; } = "";
            
            /// <summary>
            /// The lifetime and consent values are ints that default to 0, so a zero cannot be told
            /// apart from a value that was never filled in.
            /// </summary>
            public int expires_in { get; set; }

            public string scope { get; set; } = "";

            public int consented_on { get; set; }

            public string refresh_token { get; set; } = "";

            public int refresh_token_expires_in { get; set; }
#nullable disable
        }

        /// <summary>
        /// מחלקת שגיאה ליצירת טוקן לטווח זמן ארוך מקוד אישור
        /// </summary>
        public class IRSLongTimeTokenErrorResponse
        {
#nullable enable
            /// <summary>
            /// Holds a failed token request as two strings that both default to empty, so an empty
            /// error means nothing was set rather than null.
            /// </summary>
            public string error { get; set; } = "";
            public string error_description { get; set; } = "";
#nullable disable
        }

        //***************************************************************************
        /// <summary>
        /// מחלקת תגובה לשליחת אישור חשבונית
        /// </summary>
        public class IRSInvoiceApprovalResponse
        {
#nullable enable
            /// <summary>
            /// In the success shape Confirmation_Number is a string, while the validation-error
            /// shape below uses an int under the same name, so the two cannot share one type.
            /// </summary>
            public string Status { get; set; } = "";
            public string Message { get; set; } = "";
            public string Confirmation_Number { get; set; } = "";
#nullable disable
        }

        /// <summary>
        /// מחלקת שגיאת HTTP לאישור חשבונית
        /// </summary>
        public class IRSInvoiceApprovalHttpErrorResponse
        {
#nullable enable
            /// <summary>
            /// All three fields are strings, httpCode included, so a numeric code must be parsed
            /// before it can be compared as a number.
            /// </summary>
            public string httpCode { get; set; } = "";
            public string httpMessage { get; set; } = "";
            public string moreInformation { get; set; } = "";
#nullable disable
        }

        /// <summary>
        /// מחלקת פריט שגיאת ולידציה לאישור חשבונית
        /// </summary>
        public class IRSInvoiceApprovalValidErrorItem
        {
#nullable enable
            /// <summary>
            /// One validation failure: an int code plus text naming the failing parameter and where
            /// it was found; code stays 0 when nothing sets it.
            /// </summary>
            public int code { get; set; } = 0;
            public string message { get; set; } = "";
            public string param { get; set; } = "";
            public string location { get; set; } = "";
#nullable disable
        }

        /// <summary>
        /// מחלקת רשימת שגיאות ולידציה לאישור חשבונית
        /// </summary>
        public class IRSInvoiceApprovalValidErrorList
        {
#nullable enable
            /// <summary>
            /// Starts as an empty list, so a reply with no errors gives Count 0 instead of null.
            /// </summary>
            public List<IRSInvoiceApprovalValidErrorItem> errors { get; set; } = new List<IRSInvoiceApprovalValidErrorItem>() { };
#nullable disable
        }

        /// <summary>
        /// מחלקת שגיאות ולידציה לאישור חשבונית
        /// </summary>
        public class IRSInvoiceApprovalMoreInvalidErrorResponse
        {
#nullable enable
            /// <summary>
            /// Unlike the success shape, Message here is a nested object that wraps the error list,
            /// and Confirmation_Number is an int.
            /// </summary>
            public int Status { get; set; } = 0;
            public IRSInvoiceApprovalValidErrorList Message { get; set; } = new IRSInvoiceApprovalValidErrorList();
            public int Confirmation_Number { get; set; } = 0;
#nullable disable
        }

        /// <summary>
        /// מחלקת שגיאות תקינות לאישור חשבונית
        /// </summary>
        public class IRSInvoiceApprovalInvalidErrorResponse
        {
#nullable enable
            /// <summary>
            /// The only shape here whose strings are declared nullable and have no initializer, so
            /// Message and Error_Id stay null until set and readers must check for that.
            /// </summary>
            public int Status { get; set; } = 0;
            public string? Message { get; set; }
            public string? Error_Id { get; set; }
#nullable disable
        }

        //***************************************************************************
        /// <summary>
        /// מחלקת בקשת קבלת פרטי חשבונית
        /// </summary>
        public class IRSInvoiceInformationDetailsRequest
        {
#nullable enable
            /// <summary>
            /// The confirmation number is text but both VAT numbers are ints, so a VAT number with
            /// a leading zero cannot keep that zero here.
            /// </summary>
            public string Confirmation_Number { get; set; } = "";
            public int Customer_VAT_Number { get; set; } = 0;
            public int Vat_Number { get; set; } = 0;
#nullable disable
        }

        /// <summary>
        /// מחלקת תגובה לבקשת קבלת פרטי חשבונית
        /// </summary>
        public class IRSInvoiceInformationDetailsResponse
        {
#nullable enable
            public int Status { get; set; } = 0;
            /// <summary>
            /// The details answer reuses the full invoice type, with a new empty invoice in place
            /// until Message is assigned.
            /// </summary>
            public IRSInvoice Message { get; set; } = new IRSInvoice();
#nullable disable
        }

        //***************************************************************************
        /// <summary>
        /// מחלקת בקשת ריכוז מספרי אישור לחשבוניות שהונפקו באמצעות עסקה חלופית
        /// </summary>
        public class IRSEmergencyInvoicesConfirmationNumbersRequest
        {
#nullable enable
            /// <summary>
            /// Only the business VAT number is sent; the reply below is a plain list of
            /// confirmation-number strings.
            /// </summary>
            public int Vat_Number { get; set; } = 0;
#nullable disable
        }

        /// <summary>
        /// מחלקת תגובה לבקשת ריכוז מספרי אישור לחשבוניות שהונפקו באמצעות עסקה חלופית
        /// </summary>
        public class IRSEmergencyInvoicesConfirmationNumbersResponse
        {
#nullable enable
            public int Status { get; set; } = 0;
            public List<string> Message { get; set; } = new List<string>();
#nullable disable
        }

        //***************************************************************************
        /// <summary>
        /// מחלקת חשבונית
        /// </summary>
        public class IRSInvoice
        {
#nullable enable
            /// <summary>
            /// Dates are kept as strings, so their format is whatever the producer writes; money
            /// values are decimal, so base-ten amounts such as 0.1 are held exactly.
            /// </summary>
            public string Invoice_ID { get; set; } = "";
            public string Invoice_Date { get; set; } = "";
            public string Invoice_Issuance_Date { get; set; } = "";
            public int Invoice_Type { get; set; } = 0;
            public string Invoice_Reference_Number { get; set; } = "";
            public int Vat_Number { get; set; } = 0;
            public string Customer_Name { get; set; } = "";
            public string Branch_ID { get; set; } = "";
            public int Accounting_Software_Number { get; set; } = 0;
            public string Client_Software_Key { get; set; } = "";
            public decimal Amount_Before_Discount { get; set; } = 0;
            public decimal Discount { get; set; } = 0;
            public decimal Payment_Amount_Including_VAT { get; set; } = 0;
            public decimal Payment_Amount { get; set; } = 0;
            public decimal VAT_Amount { get; set; } = 0;
            public int Customer_VAT_Number { get; set; } = 0;
            public int Number_Vat_Union { get; set; } = 0;
            public string Invoice_Note { get; set; } = "";

            /// <summary>
            /// An int code that defaults to 0; nothing in this class checks which values are
            /// allowed.
            /// </summary>
            public int Action { get; set; } = 0;

            // פריטים בחשבונית
            public List<IRSInvoiceItem> Items { get; set; } = new List<IRSInvoiceItem>() { }; //Mandatory       
#nullable disable
        }

        /// <summary>
        /// מחלקת פריט בחשבונית
        /// </summary>
        public class IRSInvoiceItem
        {
#nullable enable
            /// <summary>
            /// This type neither computes nor checks that Total_Amount or VAT_Amount agree with
            /// Quantity, Price_Per_Unit, Discount and VAT_Rate; every field defaults to 0 or empty.
            /// </summary>
            public int Index { get; set; } = 0;
            public string Catalog_ID { get; set; } = "";
            public int Category { get; set; } = 0;
            public string Description { get; set; } = "";
            public decimal Quantity { get; set; } = 0;
            public string Measure_Unit_Description { get; set; } = "";
            public decimal Price_Per_Unit { get; set; } = 0;
            public decimal Discount { get; set; } = 0;
            public decimal Total_Amount { get; set; } = 0;
            public decimal VAT_Rate { get; set; } = 0;
            public decimal VAT_Amount { get; set; } = 0;
#nullable disable
        }

        //***************************************************************************
        /// <summary>
        /// מחלקת בקשת דווח תרומה
        /// </summary>
        public class IRSDonationsReportRequest
        {
#nullable enable
            /// <summary>
            /// The donation and its checks are set in the constructor rather than by initializers,
            /// which gives the same non-null start: one empty donation and no checks.
            /// </summary>
            public IRSDonation Donation { get; set; }
            public List<IRSDonationsReportCheck> Checks { get; set; }
#nullable disable
            public IRSDonationsReportRequest()
            {
                Donation = new IRSDonation();
                Checks  = new List<IRSDonationsReportCheck>();
            }
        }

        /// <summary>
        /// מחלקת תרומה
        /// </summary>
        public class IRSDonation
        {
#nullable enable
            /// <summary>
            /// Receipt numbers and dates are strings, while the association number, donor identity,
            /// document type and payment codes are ints that default to 0.
            /// </summary>
            public string Donation_ID { get; set; } = "";
            public string Receipt_number { get; set; } = "";
            public string Passport_number { get; set; } = "";
            public string Standard_country_code { get; set; } = "";
            public string Donor_name { get; set; } = "";
            public string Receipt_date { get; set; } = "";
            public string Receipt_issuance_date { get; set; } = "";
            public int Charity_association_number { get; set; } = 0;
            public int Donor_identity { get; set; } = 0;
            /// <summary>
            /// Carries both a shekel amount and a foreign-currency amount with its currency code;
            /// nothing in the type ties them together or converts between them.
            /// </summary>
            public decimal Amount_in_NIS { get; set; } = 0;
            public decimal Amount_in_Foreign_Exchange { get; set; } = 0;
            public string Foreign_currency_code { get; set; } = "";
            public int Document_type { get; set; } = 0;
            public string Base_document_number { get; set; } = "";
            public int Payment_method { get; set; } = 0;
            public int Credit_transaction_type { get; set; } = 0;
            public string Last_4_credit_card_digits { get; set; } = "";
            public int Accounting_software_number { get; set; } = 0;
            public int Additional_information { get; set; } = 0;
#nullable disable
        }

        /// <summary>
        /// מחלקת בדיקת תרומה
        /// </summary>
        public class IRSDonationsReportCheck
        {
#nullable enable
            /// <summary>
            /// Bank, branch, account and check numbers are ints, so leading zeros are lost; the
            /// check date is a string and the amount is a decimal.
            /// </summary>
            public int Bank_number { get; set; } = 0;
            public int Bank_branch_number { get; set; } = 0;
            public int Bank_account_number { get; set; } = 0;
            public int Check_number { get; set; } = 0;
            public string Check_date { get; set; } = "";
            public decimal Check_amount { get; set; } = 0;
#nullable disable
        }

        /// <summary>
        /// מחלקת תגובה לבקשת דווח תרומה
        /// </summary>
        public class IRSDonationsReportResponse
        {
#nullable enable
            /// <summary>
            /// Unlike the approval replies, Message here is an int rather than text, and the
            /// confirmation number is also an int.
            /// </summary>
            public int Status { get; set; } = 0;
            public int Message { get; set; } = 0;
            public int Confirmation_number { get; set; } = 0;
#nullable disable
        }

        //***************************************************************************
    }

}
