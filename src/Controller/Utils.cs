/*
 * Checks an X509 certificate against the local machine's Disallowed store and an offline chain
 * build, and maps the result to one of four statuses. GetConfigurationValue only reads three app
 * settings into locals.
 */
using System;
using System.Configuration;
using System.Net.Mime;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Windows.Forms;
using HtmlAgilityPack;


namespace EldeNo.Controller
{
  class Utils
  {
    /// <summary>
    /// Result of VerifyCRL; Fail covers any outcome that is not Good, Revoked or Unknown.
    /// </summary>
    public enum CertificateStatus
    {
      Good, Revoked, Unknown, Fail
    };

   

    public static void GetConfigurationValue()
    {
      string serialCert = ConfigurationManager.AppSettings["SerialCert"];
      string OwnCA = ConfigurationManager.AppSettings["OwnCA"];
      string organizationCA = ConfigurationManager.AppSettings["OrganizationCA"];
    }
    public static CertificateStatus VerifyCRL(X509Certificate2 _Cert)
    {
      X509Chain _Chain;
      // Offline mode checks revocation only against locally cached CRLs, and ExcludeRoot skips the
      // root; AllFlags makes Build ignore chain errors, though ChainStatus still lists them.
      _Chain = new X509Chain
      {
        ChainPolicy =
        {
          RevocationFlag = X509RevocationFlag.ExcludeRoot,
          RevocationMode = X509RevocationMode.Offline,
          VerificationFlags = X509VerificationFlags.AllFlags,
          VerificationTime = DateTime.Now
        }
      };
      _Chain.Build(_Cert);

      X509Store disallowedStore = new X509Store(StoreName.Disallowed, StoreLocation.LocalMachine);
      disallowedStore.Open(OpenFlags.ReadOnly);

      bool revoked = disallowedStore.Certificates.Contains(_Cert);
      disallowedStore.Close();
      bool isRevokedStatus = false;
      bool isUnknownStatus = false;

      X509ChainStatus[] status = _Chain.ChainStatus;
      // The loop stops at the first Revoked, unknown or Cyclic entry, so only that first match
      // sets a flag.
      foreach (X509ChainStatus s in status)
      {
        if (s.Status == X509ChainStatusFlags.Revoked)
        {
          isRevokedStatus = true;
          break;
        }
        if (s.Status == X509ChainStatusFlags.RevocationStatusUnknown ||
            s.Status == X509ChainStatusFlags.Cyclic)
        {
          isUnknownStatus = true;
          break;
        }
      }

      // Good needs all three: the default Verify passes, the certificate is not disallowed, and
      // the chain reports no status entries.
      if (_Cert.Verify() && !revoked && status.Length == 0) return CertificateStatus.Good;

      if (revoked || isRevokedStatus) return CertificateStatus.Revoked;

      if (isUnknownStatus) return CertificateStatus.Unknown;

      return CertificateStatus.Fail;
    }
  }
}
