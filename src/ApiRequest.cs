using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using LinqUtils;

public static class ApiRequest
{
    // Code that performs web requests to the FreakRacing API

    /// <summary>
    /// Used to determine which hostname etc for all API requests
    /// Also used by CertPinnedWebRequest to select which backend the public key pinning check is valid against
    /// </summary>
    private const BackendEnvironment CurrentBackendEnvironment = BackendEnvironment.prod;

    /// <summary>
    /// We hard-code the IP address here so that iOS 9+ will proceed - it complains about NSAppTransportSecurity not being set, but only if sees a .local, .lan, etc hostname, as it has ways of verifying those so wants to ensure compliance then
    /// </summary>
    private const string DevHost = "192.168.0.116";

    /// <summary>
    /// Verify the caller is the FreakRacing app, and not someone else trying to guess URLs, by requiring an HMAC calculated from a secret known only to this client and server, plus the message being sent the server. This protects it from malicious robots; it is not an authentication token.
    /// </summary>
    private const string HmacHeaderName = "x-api-sig";

    private static Dictionary<BackendEnvironment, string> apiUrlBase = new Dictionary<BackendEnvironment, string>
    {
        {BackendEnvironment.localhost, "https://localhost:44300"},
        {BackendEnvironment.dev, "https://192.168.0.116:44300"},
        {BackendEnvironment.prod, "https://game-backend.example"}
    };

    private static Dictionary<BackendEnvironment, string> eventLoggerUrlBase = new Dictionary<BackendEnvironment, string>
    {
        {BackendEnvironment.localhost, "http://localhost:8082"},
        {BackendEnvironment.dev, "http://192.168.0.116:8082"},
        {BackendEnvironment.prod, "https://errors.example"}
    };

    // Setting GAME_SERVER_URL (e.g. http://127.0.0.1:PORT/) points the API and the event logger at that server instead.
    private static string ServerUrlSetting { get { var url = Environment.GetEnvironmentVariable("GAME_SERVER_URL"); return string.IsNullOrEmpty(url) ? null : url.TrimEnd('/'); } }

    public static string EventLoggerUrlBase { get { return ServerUrlSetting ?? eventLoggerUrlBase[BackendEnvironment.prod]; } }

    public static bool MatchesAnyBackend(string absoluteUri)
    {
        // Prefix match, ignoring case, against every environment's base URL, not just the current
        // one.
        return apiUrlBase.Values.Any(x => absoluteUri.StartsWith(x, StringComparison.OrdinalIgnoreCase));
    }

    public static TResult MakeApiRequest<TResult>(ApiRequestMethod method, string url)
    {
        return MakeApiRequest<object, TResult>(method, url, null);
    }

    public static void MakeApiRequestVoid(ApiRequestMethod method, string url)
    {
        MakeApiRequest<object, object>(method, url, null, false, 0);
    }

    public static void MakeApiRequestVoid<TReqBody>(ApiRequestMethod method, string url, TReqBody sendData)
    {
        MakeApiRequest<TReqBody, object>(method, url, sendData, false, 0);
    }

    public static TResult MakeApiRequest<TReqBody, TResult>(ApiRequestMethod method, string url, TReqBody sendData, int timeoutSeconds = 0)
    {
        return MakeApiRequest<TReqBody, TResult>(method, url, sendData, true, timeoutSeconds);
    }

    private static TResult MakeApiRequest<TReqBody, TResult>(ApiRequestMethod method, string url, TReqBody sendData, bool parseResponse, int timeoutSeconds)
    {
        // The path is appended straight after the base URL, so it must begin with a slash.
        if (!url.StartsWith("/"))
        {
            throw new ArgumentException("URL must start with a slash - the hostname (etc) is prefixed automatically");
        }
        // Every request is wrapped with the driver's credentials and client version; the caller's
        // data goes in payload.
        var authData = new AuthenticatedApiRequest
        {
            driverInfo = GetCurrentDriverAuthInfo(),
            clientVersion = BuildInfo.Current.Version,
            payload = sendData,
        };
        string absoluteUrl = (ServerUrlSetting ?? apiUrlBase[BackendEnvironment.prod]) + url;
        HttpWebRequest req = CertPinnedWebRequest.Create(CurrentBackendEnvironment, absoluteUrl);
        if (timeoutSeconds > 0)
        {
            // HttpWebRequest.Timeout is in milliseconds; 0 or less keeps the default.
            req.Timeout = 1000*timeoutSeconds;
        }
        SendJson(method.ToString(), req, authData, true);
        // Blocks on the response; HTTP errors surface as WebException from GetResponse.
        return GetJsonResponse<TResult>(req, parseResponse);
    }

    private static ApiRequestAuthInfo GetCurrentDriverAuthInfo()
    {
        return new ApiRequestAuthInfo
        {
            driverGuid = GameDb.Instance.GetOrCreatePlayerDriverGuid(),
            passwordGuid = GameDb.Instance.GetOrCreatePlayerPasswordGuid(),
        };
    }

    private static TResult GetJsonResponse<TResult>(HttpWebRequest request, bool parseResponse)
    {
        using (WebResponse response = request.GetResponse())
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string jsonString = reader.ReadToEnd();
                if (parseResponse)
                {
                    return JsonUtils.Parse<TResult>(jsonString);
                }
                return default(TResult);
            }
        }
    }

    private static void SendJson(string httpMethod, HttpWebRequest request, object jsonSerializableObject, bool addHmacHeader)
    {
        string jsonString = JsonUtils.Stringify(jsonSerializableObject);
        byte[] bodyBytes = Encoding.UTF8.GetBytes(jsonString);
        SendBytes(request, httpMethod, "application/json; charset=UTF-8", bodyBytes, addHmacHeader);
    }

    private static void SendBytes(HttpWebRequest request, string httpMethod, string contentType, byte[] bodyBytes, bool addHmacHeader)
    {
        request.Method = httpMethod;
        request.ContentLength = bodyBytes.Length;
        request.ContentType = contentType;

        // x-api-sig verification happens in server, to protect it from malicious robots; this is not for authentication
        if (addHmacHeader)
        {
            // The signature covers path plus query as HttpWebRequest reports them after
            // canonicalisation, followed by the body bytes, so the server must hash exactly the
            // same bytes in the same order.
            byte[] pathAndQueryBytes = Encoding.UTF8.GetBytes(request.RequestUri.PathAndQuery); // nb should be after request.RequestUri fixups (has canonicalisation in get accessor!)
            string hmacString = GetHmacString(pathAndQueryBytes, bodyBytes);
            // The header must be added before GetRequestStream, because headers cannot change once
            // the body has started.
            request.Headers.Add(HmacHeaderName, hmacString);
        }

        using (var requestStream = request.GetRequestStream())
        {
            requestStream.Write(bodyBytes, 0, bodyBytes.Length);
            requestStream.Close();
        }
    }

    /// <summary>
    /// Hashes the blocks as one message in the order given; with no blocks, the final block is
    /// never run.
    /// </summary>
    private static string GetHmacString(params byte[][] blocks)
    {
        byte[] messageAuthenticationKey_Client_Server = new byte[HmacKey1.Length];
        for (int i = 0; i < messageAuthenticationKey_Client_Server.Length; i++)
        {
            // The key is built by XORing HmacKey1 with HmacKey2 read in reverse; both arrays must
            // be the same length.
            messageAuthenticationKey_Client_Server[i] = (byte) (HmacKey1[i] ^ HmacKey2[messageAuthenticationKey_Client_Server.Length - 1 - i]);
        }
        using (var hmac = new HMACSHA256(messageAuthenticationKey_Client_Server))
        {
            for (int i = 0; i < blocks.Length; i++)
            {
                if (i < blocks.Length - 1)
                {
                    hmac.TransformBlock(blocks[i], 0, blocks[i].Length, null, 0);
                }
                else
                {
                    hmac.TransformFinalBlock(blocks[i], 0, blocks[i].Length);
                }
            }
            // Uppercase hex with no separators.
            return BitConverter.ToString(hmac.Hash).Replace("-", string.Empty);
        }
    }

    private class AuthenticatedApiRequest
    {
        public ApiRequestAuthInfo driverInfo;
        public string clientVersion;
        public object payload;
    }

    private class ApiRequestAuthInfo
    {
        public string driverGuid;
        public string passwordGuid;
    }

    private static readonly byte[] HmacKey1 = new byte[] { 0x00 /* HMAC_KEY_PART_1 */ };
    private static readonly byte[] HmacKey2 = new byte[] { 0x00 /* HMAC_KEY_PART_2 */ };

    public enum BackendEnvironment
    {
        unknown,
        localhost,
        dev,
        prod,
    }
}
