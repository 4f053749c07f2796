/*
 * Which server-settings field a certificate check failed on, so its error shows under it.
 */
public enum CertificateErrorField
{
    Certificate,
    Password
}
