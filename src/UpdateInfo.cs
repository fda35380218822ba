/*
 * Holds the fields of an update description as optional strings: version, download url, SHA-256
 * hash, minimum version and notes.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace TgTranslateDemo;

public class UpdateInfo
{
    public string? version { get; set; }
    public string? url { get; set; }
    public string? sha256 { get; set; }
    public string? minVersion { get; set; }
    public string? notes { get; set; }
}
