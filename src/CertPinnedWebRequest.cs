/*
 * Pins server certificates per backend environment by installing a process-wide certificate
 * validation callback. Create stamps each request with a header holding the environment's integer
 * value, and the callback reads it back to pick the stored thumbprint and compare it against the
 * certificate's hash. Backend URLs sent without that header make the callback throw, and all other
 * requests fall back to the platform's standard policy check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;

//
// Supports thumbprinting on Mono on Android, with munging to make it non-obvious if an attacker tries to reverse the build to
// find the thumbprint for pinning.
//
// Apple not yet supported by Mono.
//
public static class CertPinnedWebRequest
{
    /// <summary>
    /// Stored bytes are decoded in HashesMatch by subtracting MungeByteOffset modulo 256 and
    /// compared against hash positions that step by MungedIndexIncrement modulo
    /// RequiredThumbprintLengthBytes.
    /// </summary>
    private const int StartMungeIndex = 3;
    private const int MungeByteOffset = 161;
    private const int MungedIndexIncrement = 13;
    private const int RequiredThumbprintLengthBytes = 20;
    private const string CertPinnedWebRequestHeader = "X-Log-Count";   // Innocuous-looking header that carries the backend environment.
    private static readonly Dictionary<ApiRequest.BackendEnvironment, byte[]> thumbprintsMunged = new Dictionary<ApiRequest.BackendEnvironment, byte[]>
    {
        // Munged certificate thumbprints, per backend environment.
        { ApiRequest.BackendEnvironment.localhost, new byte[] { 0x94, 0x17, 0x16, 0xad, 0x05, 0xb1, 0x1c, 0x3a, 0x8f, 0x31, 0x9b, 0xe3, 0x0c, 0x0a, 0x12, 0x9e, 0x17, 0x29, 0x90, 0xcf, 0x80, 0xd3, 0xd9, 0x6b, 0x60, 0x03, 0xfa, 0xc8, 0x1f } },
        { ApiRequest.BackendEnvironment.dev, new byte[] { 0x94, 0x17, 0x16, 0xad, 0x05, 0xb1, 0x1c, 0x3a, 0x8f, 0x31, 0x9b, 0xe3, 0x0c, 0x0a, 0x12, 0x9E, 0x17, 0x29, 0x90, 0xCF, 0x80, 0xD3, 0xD9, 0x6B, 0x60, 0x03, 0xFA, 0xC8, 0x1F} },
        { ApiRequest.BackendEnvironment.prod, new byte[] {
            0xB4, 0x12, 0xC0, 0x95, 0x7E, 0x76, 0x2D, 0xD4, 0xB5, 0xEB, 0xAB, 0x97, 0xA0, 0x88, 0x29, 0x22, 0x38, 0x06, 0xF3, 0x1E, 0x1D,
            0xFA, 0xC6, 0x5D, 0x7D, 0x5D, 0x10, 0x97, 0x6D } },
    };

    public static HttpWebRequest Create(ApiRequest.BackendEnvironment backendEnvironment, string absoluteUri)
    {
        var request = (HttpWebRequest)WebRequest.Create(absoluteUri);
        // Tell the validation callback which environment's pin we want to use.
        request.Headers.Add(CertPinnedWebRequestHeader, ((int)backendEnvironment).ToString());
        return request;
    }

    static CertPinnedWebRequest()
    {
        // Runs before the first use of any member, so calling Create installs the callback; it
        // replaces any callback set earlier and applies to every request in the process.
        ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
    }

    private static bool ValidateServerCertificate(System.Object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        var request = sender as HttpWebRequest;
        ApiRequest.BackendEnvironment env;
        if (request != null && TryParseEnv(request.Headers, out env))
        {
            var hashBytes = cert.GetCertHash();
            var expected = thumbprintsMunged[env];
            // A request carrying the header accepts only an exact hash match; on mismatch it
            // returns false without trying the standard chain check.
            if (HashesMatch(hashBytes, expected))
            {
                return true;
            }
        }
        else if (request != null && ApiRequest.MatchesAnyBackend(request.RequestUri.AbsoluteUri))
        {
            throw new InvalidOperationException("Backend request lacks necessary state");
        }
        else if (sslPolicyErrors == SslPolicyErrors.None)   // Perform standard checks for other requests
        {
            return true;
        }
        return false;
    }

    private static bool TryParseEnv(WebHeaderCollection headers, out ApiRequest.BackendEnvironment env)
    {
        var envValue = headers.Get(CertPinnedWebRequestHeader);
        int envInt;
        if (!string.IsNullOrEmpty(envValue) && int.TryParse(envValue, out envInt))
        {
            env = (ApiRequest.BackendEnvironment)envInt;
            return true;
        }
        env = ApiRequest.BackendEnvironment.unknown;
        return false;
    }

    private static bool HashesMatch(byte[] actualPlain, byte[] expectedMunged)
    {
        var index = StartMungeIndex;
        for (int i = 0; i < expectedMunged.Length; ++i)
        {
            // Starting from 3 the positions run 16, 9, 2, 15, 8, 1 and so on; 13 and 20 share no
            // factor, so 20 steps cover every position once.
            index = (index + MungedIndexIncrement) % RequiredThumbprintLengthBytes;
            // Adding 256 before subtracting keeps the value non-negative; e.g. a stored 10 becomes
            // (256 + 10 - 161) % 256 = 105.
            var expectedUnmunged = (((256) + expectedMunged[i] - MungeByteOffset) % 256);
            // Rejects a hash shorter than the position being checked instead of indexing out of
            // range.
            if (index < 0 || index >= actualPlain.Length)
            {
                return false;
            }
            var actualHashByte = actualPlain[index];
            if (expectedUnmunged != actualHashByte)
            {
                return false;
            }
            // Bytes for indices above 10 are followed by a filler byte.
            if (index > 10) ++i;
        }
        return true;
    }
}
