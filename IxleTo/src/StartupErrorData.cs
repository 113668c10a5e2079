/*
 * Holds a startup error's message, a remember flag, and a certificate choice that stays null until
 * answered.
 */
namespace IxleTo
{
    public class StartupErrorData
    {
        public string ErrorMessage { get; set; } = "{myhost.example:1234}. ({CertificateError})";

        public bool Remember { get; set; }

        public bool? AcceptCertificate { get; set; }
    }
}
