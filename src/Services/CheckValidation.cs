/*
 * Validates a numeric identifier of five to nine digits with a weighted check-digit sum, and
 * returns nullIsTrue for null or empty input.
 */
namespace JalnoRel.OAIRSOpenAPIDesktop.Services
{
    public static class CheckValidation
    {
        public static bool CheckPIDOrBIDNunberValidation(string field,bool nullIsTrue = false)
        {
            int Mone = 0;
            int Digit;

            if (field == null || field == "")
                return nullIsTrue;

            if (!OAUtils.CheckIsNumber(field))
                return false;

            if (field.Length > 9 || field.Length < 5)
                return false;

            // Left-padding to nine digits fixes each digit's weight by its distance from the right
            // end.
            while (field.Length < 9)
                field = "0" + field;

            for (int i = 0; i < 9; i++)
            {
                Digit = int.Parse(field.Substring(i, 1));
                // Weights alternate 1 and 2 from the left, so digit 7 at index 1 becomes 14 and
                // folds to 5.
                Digit *= i % 2 + 1;
                if (Digit > 9)
                    Digit -= 9;
                Mone += Digit;
            }

            if (Mone % 10 == 0)
                return true;

            return false;
        }
    }
}
