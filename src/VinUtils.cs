namespace OS.OBDII
{
    public static class VinUtils
    {
        private const string Transliteration = "0123456789.ABCDEFGH..JKLMN.P.R..STUVWXYZ";
        private static readonly int[] Weights = { 8, 7, 6, 5, 4, 3, 2, 10, 0, 9, 8, 7, 6, 5, 4, 3, 2 };

        /// <summary>
        /// Null for a valid VIN, else why it is not one: 17 characters, letters and digits but
        /// no I, O or Q, and the check digit in the 9th place.
        /// </summary>
        public static string ValidateVIN(string vin)
        {
            if (string.IsNullOrEmpty(vin) || vin.Length != 17)
                return "A VIN has 17 characters";
            vin = vin.ToUpperInvariant();
            if (vin.Any(c => c == 'I' || c == 'O' || c == 'Q'))
                return "A VIN has no I, O or Q";
            if (!vin.All(char.IsAsciiLetterOrDigit))
                return "A VIN has only letters and digits";
            int sum = 0;
            for (int i = 0; i < 17; i++)
            {
                int value = char.IsDigit(vin[i]) ? vin[i] - '0' : Transliteration.IndexOf(vin[i]) % 10;
                sum += value * Weights[i];
            }
            char check = sum % 11 == 10 ? 'X' : (char)('0' + sum % 11);
            return vin[8] == check ? null : "The VIN's check digit does not match";
        }

        /// <summary>
        /// Writes the request that brought this response, and its status, to the console.
        /// </summary>
        public static HttpResponseMessage WriteRequestToConsole(this HttpResponseMessage response)
        {
            var request = response.RequestMessage;
            Console.WriteLine($"{request?.Method} {request?.RequestUri} HTTP/{request?.Version} -> {(int)response.StatusCode} {response.StatusCode}");
            return response;
        }
    }
}
