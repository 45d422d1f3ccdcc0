// Stand-in for the Certes ACME client library (not served here), written from the project's callers only
// (src/CertificateRenewal.cs): the members it calls, with their shapes. A plain stand-in: the ACME certificate
// authority cannot be reached from here, so the first call that would contact it throws the exception a failed
// HTTP call throws (HttpRequestException), and the caller runs to its own error path. The order, challenge and
// certificate types come only from the authority's answers, so the stand-in never makes one.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Certes.Acme;
using Certes.Acme.Resource;

namespace Certes
{
    /// <summary>
    /// A session with one ACME directory, signed with the account key.
    /// </summary>
    public class AcmeContext
    {
        private readonly Uri directoryUri;

        /// <summary>Without an account key, the context makes a new one.</summary>
        public AcmeContext(Uri directoryUri, IKey accountKey = null)
        {
            this.directoryUri = directoryUri;
            AccountKey = accountKey ?? KeyFactory.NewKey(KeyAlgorithm.RS256);
        }

        public IKey AccountKey { get; }

        /// <summary>The account of the account key, fetched from the authority.</summary>
        public Task<IAccountContext> Account()
        {
            return Unreachable<IAccountContext>();
        }

        /// <summary>A new account for the account key, created with the authority.</summary>
        public Task<IAccountContext> NewAccount(IList<string> contact, bool termsOfServiceAgreed)
        {
            return Unreachable<IAccountContext>();
        }

        /// <summary>A new certificate order for the given domain names, placed with the authority.</summary>
        public Task<IOrderContext> NewOrder(IList<string> identifiers)
        {
            return Unreachable<IOrderContext>();
        }

        private Task<T> Unreachable<T>()
        {
            return Task.FromException<T>(new HttpRequestException(string.Format("The ACME certificate authority '{0}' could not be reached; this build has a stand-in for Certes.", directoryUri)));
        }
    }

    /// <summary>An account or certificate key.</summary>
    public interface IKey
    {
        /// <summary>The key as PEM text.</summary>
        string ToPem();
    }

    public enum KeyAlgorithm
    {
        RS256
    }

    /// <summary>
    /// Keys for the authority. The stand-in's keys hold no key material: they go only to the stand-in, which never
    /// reaches an authority that would use them.
    /// </summary>
    public static class KeyFactory
    {
        public static IKey FromPem(string pem)
        {
            return new StandInKey();
        }

        public static IKey NewKey(KeyAlgorithm algorithm)
        {
            return new StandInKey();
        }

        private class StandInKey : IKey
        {
            public string ToPem()
            {
                throw new InvalidOperationException("A key of the Certes stand-in holds no key material.");
            }
        }
    }

    /// <summary>The subject of a certificate request.</summary>
    public class CsrInfo
    {
        public string CommonName { get; set; }
    }

    /// <summary>An issued certificate with its chain.</summary>
    public abstract class CertificateChain
    {
        public abstract PfxBuilder ToPfx(IKey certificateKey);
    }

    /// <summary>Writes a certificate and its key as PFX (PKCS#12) bytes.</summary>
    public abstract class PfxBuilder
    {
        public abstract byte[] Build(string friendlyName, string password);
    }
}

namespace Certes.Acme
{
    /// <summary>Directory addresses of known authorities.</summary>
    public static class WellKnownServers
    {
        public static Uri LetsEncryptV2 { get; } = new Uri("https://acme-v02.api.letsencrypt.org/directory");
    }

    public interface IAccountContext
    {
    }

    public interface IOrderContext
    {
        Task<IEnumerable<IAuthorizationContext>> Authorizations();

        /// <summary>Finalizes the order with a request for the key and downloads the certificate.</summary>
        Task<CertificateChain> Generate(CsrInfo csr, IKey key);
    }

    public interface IAuthorizationContext
    {
        /// <summary>The HTTP-01 challenge of this authorization.</summary>
        Task<IChallengeContext> Http();
    }

    public interface IChallengeContext
    {
        string Token { get; }
        string KeyAuthz { get; }
        /// <summary>Tells the authority the answer is ready.</summary>
        Task<Challenge> Validate();
        /// <summary>The challenge as the authority now sees it.</summary>
        Task<Challenge> Resource();
    }
}

namespace Certes.Acme.Resource
{
    public class Challenge
    {
        public ChallengeStatus? Status { get; set; }
    }

    public enum ChallengeStatus
    {
        Pending,
        Processing,
        Valid,
        Invalid
    }
}
