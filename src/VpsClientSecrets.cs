/*
 * Holds a Base64-encoded access token and decodes it as UTF-8 on every read, giving an empty token
 * when unset.
 */
using System;
using System.Text;

namespace TgTranslateDemo;

internal static class VpsClientSecrets
{
    public const string EncodedAccessToken = "";

    public static string AccessToken => string.IsNullOrWhiteSpace(EncodedAccessToken)
        ? string.Empty
        : Encoding.UTF8.GetString(Convert.FromBase64String(EncodedAccessToken));
}
