using Assets.Scripts;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using UnityEngine;

/// <summary>
/// Utility class for validating SSL certificates before attempting to use them.
/// </summary>
public class CertificateValidator
{
    /// <summary>
    /// Checks if the cryptographic exception indicates a password issue.
    /// Different platforms may throw different exceptions for incorrect passwords.
    /// </summary>
    /// <param name="ex">The cryptographic exception to check.</param>
    /// <returns>True if this appears to be a password-related error.</returns>
    private static bool isPasswordRequiredException(System.Security.Cryptography.CryptographicException ex)
    {
        return ex.Message.Contains("The specified network password is not correct") ||
               ex.Message.Contains("password") ||
               ex.Message.Contains("Invalid password") ||
               ex.Message.Contains("incorrect password") ||
               ex.Message.Contains("bad password") ||
               ex.Message.Contains("Invalid MAC") ||
               ex.Message.Contains("file may have been tampered with") ||
               ex.Message.Contains("MAC verification failed") ||
               ex.Message.Contains("The integrity check of the file failed") ||
               ex.HResult == unchecked((int)0x80070056) ||
               ex.HResult == unchecked((int)0x80092004) ||
               ex.HResult == unchecked((int)0x8009200B) ||
               ex.HResult == unchecked((int)0x80092023) ||
               ex.HResult == unchecked((int)0x80092010);
    }

    /// <summary>
    /// Validates if a certificate file exists and can be loaded with the provided password.
    /// </summary>
    /// <param name="certificatePath">Path to the certificate file.</param>
    /// <param name="certificatePassword">Password for the certificate (can be null or empty if no password is required).</param>
    /// <param name="errorMessage">Output parameter containing error message if validation fails.</param>
    /// <returns>True if certificate is valid and can be loaded, false otherwise.</returns>
    public static bool IsCertificateValid(string certificatePath, string certificatePassword, out string errorMessage)
    {
        return IsCertificateValid(certificatePath, certificatePassword, out errorMessage, out _);
    }

    /// <summary>
    /// Validates if a certificate file exists and can be loaded with the provided password.
    /// </summary>
    /// <param name="certificatePath">Path to the certificate file.</param>
    /// <param name="certificatePassword">Password for the certificate (can be null or empty if no password is required).</param>
    /// <param name="errorMessage">Output parameter containing error message if validation fails.</param>
    /// <param name="errorField">Output parameter indicating which field has the error (Certificate or Password).</param>
    /// <returns>True if certificate is valid and can be loaded, false otherwise.</returns>
    public static bool IsCertificateValid(string certificatePath, string certificatePassword, out string errorMessage,
        out CertificateErrorField errorField)
    {
        errorField = CertificateErrorField.Certificate; // Default to certificate field

        // Check if path is null or empty
        if (string.IsNullOrEmpty(certificatePath))
        {
            errorMessage = "The certificate path is null or empty.";
            return false;
        }

        // Check if file exists
        if (!File.Exists(certificatePath))
        {
            LogsUtils.Log(LogType.Error, "The certificate file was not found at the given path.");
            errorMessage = "The certificate file was not found at the given path.";
            return false;
        }

        try
        {
            X509Certificate2 certificate;

            // Try to load certificate with the provided password (or without if no password is given)
            if (string.IsNullOrEmpty(certificatePassword))
            {
                // Handle certificates that don't require a password
                LogsUtils.Log(LogType.Log, "Loading certificate without password.");
                try
                {
                    certificate = new X509Certificate2(certificatePath);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    if (isPasswordRequiredException(ex))
                    {
                        LogsUtils.Log(LogType.Warning, "Certificate requires a password but none was provided.");
                        errorField = CertificateErrorField.Password;
                        errorMessage = "The certificate requires a password. Please provide the certificate password.";
                        return false;
                    }
                    throw;
                }
            }
            else
            {
                // Try to load with password
                try
                {
                    certificate = new X509Certificate2(certificatePath, certificatePassword);
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    if (isPasswordRequiredException(ex))
                    {
                        LogsUtils.Log(LogType.Error, "The provided certificate password is incorrect.");
                        errorField = CertificateErrorField.Password;
                        errorMessage =
                            "The provided certificate password is incorrect. Please check the password and try again.";
                        return false;
                    }
                    else if (ex.Message.Contains("unsupported HMAC") || ex.Message.Contains("HMAC"))
                    {
                        // Handle HMAC algorithm not supported errors by trying alternative loading methods
                        LogsUtils.Log(LogType.Warning,
                            "Standard certificate loading failed with HMAC error, trying alternative approaches.");

                        try
                        {
                            // Try with alternative X509KeyStorageFlags that might work around the issue
                            certificate = new X509Certificate2(certificatePath, certificatePassword,
                                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                        }
                        catch (System.Exception)
                        {
                            // If that fails, try with different flags
                            try
                            {
                                certificate = new X509Certificate2(certificatePath, certificatePassword,
                                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
                            }
                            catch (System.Exception)
                            {
                                LogsUtils.Log(LogType.Error,
                                    "Certificate uses unsupported cryptographic algorithms. Consider recreating the certificate with supported algorithms.");
                                errorMessage =
                                    "Failed to load certificate: The certificate uses unsupported HMAC algorithms. " +
                                    "Please recreate the certificate using standard algorithms (e.g., SHA256 with RSA).";
                                return false;
                            }
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains("unsupported HMAC") || ex.Message.Contains("HMAC"))
                    {
                        // Handle HMAC algorithm not supported errors by trying alternative loading methods
                        LogsUtils.Log(LogType.Warning,
                            "Standard certificate loading failed with HMAC error, trying alternative approaches.");

                        try
                        {
                            // Try with alternative X509KeyStorageFlags that might work around the issue
                            certificate = new X509Certificate2(certificatePath, certificatePassword,
                                X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                        }
                        catch (System.Exception)
                        {
                            // If that fails, try with different flags
                            try
                            {
                                certificate = new X509Certificate2(certificatePath, certificatePassword,
                                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
                            }
                            catch (System.Exception)
                            {
                                LogsUtils.Log(LogType.Error,
                                    "Certificate uses unsupported cryptographic algorithms. Consider recreating the certificate with supported algorithms.");
                                errorMessage =
                                    "Failed to load certificate: The certificate uses unsupported HMAC algorithms. " +
                                    "Please recreate the certificate using standard algorithms (e.g., SHA256 with RSA).";
                                return false;
                            }
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // Verify the certificate has a private key (required for SSL connections)
            if (!certificate.HasPrivateKey)
            {
                LogsUtils.Log(LogType.Warning,
                    "Certificate loaded successfully but does not contain a private key. SSL/TLS connections may not work properly.");
                errorMessage = "Certificate loaded but lacks a private key. SSL connections may fail.";
                certificate.Dispose();
                return false;
            }

            // Check if certificate is currently valid (not expired)
            if (certificate.NotAfter < System.DateTime.Now)
            {
                LogsUtils.Log(LogType.Warning, $"Certificate has expired on {certificate.NotAfter}");
                errorMessage = $"Certificate has expired on {certificate.NotAfter}";
                certificate.Dispose();
                return false;
            }

            // Check if certificate is not yet valid
            if (certificate.NotBefore > System.DateTime.Now)
            {
                LogsUtils.Log(LogType.Warning, $"Certificate is not yet valid (valid from {certificate.NotBefore})");
                errorMessage = $"Certificate is not yet valid (valid from {certificate.NotBefore})";
                certificate.Dispose();
                return false;
            }

            certificate.Dispose();
        }
        catch (System.Exception ex)
        {
            LogsUtils.Log(LogType.Error, $"Failed to load certificate from {certificatePath}: {ex.Message}");
            errorMessage = $"Failed to load certificate: {ex.Message}";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }
}
