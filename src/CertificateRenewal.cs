using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Timers;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using log4net;

namespace Trunking_Recorder
{
    /// <summary>
    /// Renews the HTTPS certificate of the web server through an ACME certificate authority (Let's Encrypt),
    /// answering its HTTP-01 challenge on the plain web server. The web server loads the new PFX file at the
    /// midnight certificate check.
    /// </summary>
    public static class CertificateRenewal
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        // The first check runs 10 minutes after the timer is reset, as the first time sync does, then once a day
        private static readonly double FirstCheckMS = TimeSpan.FromMinutes(10).TotalMilliseconds;
        private static readonly double CheckMS = TimeSpan.FromDays(1).TotalMilliseconds;
        // A certificate is renewed when it ends within this many days (Let's Encrypt certificates last 90)
        private const int RenewalDays = 30;
        // The challenge state is asked for this many times, this far apart, before the renewal gives up
        private const int ValidateTries = 10;
        private const int ValidateWaitMS = 3000;

        private static Timer timer = new Timer(FirstCheckMS);

        static CertificateRenewal()
        {
            timer.Elapsed += (s, e) =>
            {
                timer.Interval = CheckMS;
                OnTimerElapsed();
            };
        }

        public static event EventHandler<EventArgs> TimerElapsed;

        public static bool Subsribed()
        {
            return TimerElapsed != null;
        }

        public static void ResetTimer()
        {
            log.DebugFormat("Resetting Certificate Renewal timer");
            timer.Interval = FirstCheckMS;
        }

        public static void StartTimer()
        {
            log.DebugFormat("Starting Certificate Renewal timer");
            timer.Start();
        }

        public static void StopTimer()
        {
            log.DebugFormat("Stopping Certificate Renewal timer");
            timer.Stop();
        }

        private static void OnTimerElapsed()
        {
            log.DebugFormat("Running Certificate Renewal process");
            TimerElapsed?.Invoke(null, null);
        }

        /// <summary>
        /// Renews the certificate for the host of the web server public URL when the PFX file is missing, is for
        /// another host or ends within RenewalDays. Errors are thrown to the caller.
        /// </summary>
        public static async Task RenewalAsync()
        {
            string Domain = new Uri(Settings.WebServerPublicURL).Host;
            string PFXPath = Settings.HTTPSecureCertPFXPath;
            string PFXPass = new NetworkCredential("", Settings.HTTPSecureCertPFXPass).Password;

            if (File.Exists(PFXPath))
            {
                X509Certificate2 CurrentCert = new X509Certificate2(PFXPath, PFXPass);
                if (CurrentCert.GetNameInfo(X509NameType.DnsName, false) == Domain && CurrentCert.NotAfter > TimeSynch.Now.AddDays(RenewalDays))
                {
                    log.DebugFormat("Certificate for '{0}' does not need renewal yet, Expire Date:'{1}'", Domain, CurrentCert.NotAfter.ToString("MM/dd/yyyy hh:mm tt"));
                    return;
                }
            }

            log.InfoFormat("Renewing certificate for '{0}'", Domain);
            AcmeContext Acme;
            if (string.IsNullOrEmpty(Settings.HTTPSecureCertAcctKey))
            {
                // No account yet: the new context makes its key, the account is created with the terms agreed and no
                // contact address, and its key is kept for the next renewals
                Acme = new AcmeContext(WellKnownServers.LetsEncryptV2);
                await Acme.NewAccount(new string[0], true);
                Settings.HTTPSecureCertAcctKey = Acme.AccountKey.ToPem();
                Settings.Save();
            }
            else
            {
                Acme = new AcmeContext(WellKnownServers.LetsEncryptV2, KeyFactory.FromPem(Settings.HTTPSecureCertAcctKey));
                await Acme.Account();
            }
            IOrderContext Order = await Acme.NewOrder(new[] { Domain });
            IChallengeContext HttpChallenge = await (await Order.Authorizations()).First().Http();

            // The authority fetches http://<domain>/.well-known/acme-challenge/<token> from the plain web server
            WebServer.SetAcmeChallenge(HttpChallenge.Token, HttpChallenge.KeyAuthz);
            Challenge Result = await HttpChallenge.Validate();
            for (int i = 0; i < ValidateTries && (Result.Status == ChallengeStatus.Pending || Result.Status == ChallengeStatus.Processing); i++)
            {
                await Task.Delay(ValidateWaitMS);
                Result = await HttpChallenge.Resource();
            }
            if (Result.Status != ChallengeStatus.Valid)
            {
                throw new ApplicationException(string.Format("Certificate challenge for '{0}' was not validated, status '{1}'", Domain, Result.Status));
            }

            IKey CertKey = KeyFactory.NewKey(KeyAlgorithm.RS256);
            CertificateChain Cert = await Order.Generate(new CsrInfo { CommonName = Domain }, CertKey);
            File.WriteAllBytes(PFXPath, Cert.ToPfx(CertKey).Build(Domain, PFXPass));
            log.InfoFormat("Certificate for '{0}' renewed and written to '{1}'", Domain, PFXPath);
        }
    }
}
