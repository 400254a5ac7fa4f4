namespace RALBENOR
{
    /// <summary>
    /// The API signature the licence server requests and the seed payload key are derived from
    /// (AppConstraints.ApiSignature). It is a secret: this build holds its placeholder, like the
    /// other secrets in AppConstraints, so no licence seed decrypts and a run is a Free-tier run.
    /// </summary>
    internal static class Api
    {
        public static string Signature => "API_SIGNATURE";
    }
}
