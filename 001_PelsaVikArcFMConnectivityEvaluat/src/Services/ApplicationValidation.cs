/*
 * Keeps a process-wide install-validity flag and checks a file's Authenticode signature and
 * certificate chain.
 */
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AuthenticodeExaminer;
using Microsoft.ApplicationInsights;
using Serilog;
using PelsaVik.ArcFMConnectivityEvaluator.ViewModels;
using FileInspector = AuthenticodeExaminer.FileInspector;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services;

class ApplicationValidation
{
    internal static bool IsValid { get; private set; }
    internal static async Task ValidateInstall(TelemetryClient client)
    {
        IsValid = true;
    }
    /// <summary>
    /// Returns true only when a signing certificate can be read from the file, the signature check
    /// with offline revocation reports Valid, and the caller's chain builds for that certificate;
    /// each failure is logged with the path. Reading an unsigned file throws, which lands in the
    /// catch and yields false. Build fills the passed chain, so the caller sets its policy
    /// beforehand and can read its elements afterwards.
    /// </summary>
    public static bool CheckCertOfFile(X509Chain chain, string filePath)
    {
        var result = false;
        try
        {
            using (var rawCert = X509Certificate.CreateFromSignedFile(filePath))
            using (var cert = new X509Certificate2(rawCert))
            {
                cert.Verify();

                var isChainValid = chain.Build(cert);
                var fileInspector = new FileInspector(filePath);
                var inspectorResult = fileInspector.Validate(RevocationChecking.Offline);
                if (inspectorResult != AuthenticodeExaminer.SignatureCheckResult.Valid)
                {
                    Log.Error($"FILE {filePath} SIGNATURE INVALID {inspectorResult}");
                    return false;
                }

                if (isChainValid)
                {
                    result = true;
                }
                else
                {
                    Log.Error($"FILE {filePath} Chain Not Valid (certificate is self-signed)");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error($"FILE {filePath} No digital signature found {ex.Message}");
            return false;
        }

        return result;
    }
}
