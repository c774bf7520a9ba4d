/*
 * Turns exceptions from server calls into readable Uzbek messages, checking cases in a fixed
 * order. Server API errors come first, then timeouts, then refused or unreachable sockets, then
 * the inner message of an HttpRequestException. Otherwise the exception's own message is returned.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CYLABEX.Services;

/// <summary>Server bilan ishlashda chiqadigan texnik xatoni odamga tushunarli qilib aytib beradi.</summary>
public static class NetworkErrors
{
    public static string Describe(Exception ex, string serverUrl)
    {
        // A blank server URL is shown as "SERVER" inside the messages.
        string url = string.IsNullOrWhiteSpace(serverUrl) ? "SERVER" : serverUrl;

        // ServerApiException messages pass through unchanged. After this, any
        // TaskCanceledException gets the timeout text, whether it came from HttpClient's timeout
        // or from a cancelled token.
        if (ex is ServerApiException api) return api.Message;

        // Javob kelmay so'rov vaqti tugadi
        if (ex is TaskCanceledException or TimeoutException || ex.InnerException is TimeoutException)
            return $"SERVER javob bermadi ({url}). Tekshiring: SERVER kompyuter va undagi CYLABEX yoqiqmi; ikkala kompyuter bitta tarmoqdami; "
                 + "SERVER'da Windows Firewall ochiqmi (SERVER: Sozlamalar → Tarmoq / Server → «FIREWALL'NI SOZLASH»).";

        // The socket error is looked for only on the exception itself or its direct inner
        // exception, not deeper.
        var socket = ex as SocketException ?? ex.InnerException as SocketException;
        if (socket?.SocketErrorCode == SocketError.ConnectionRefused)
            return $"SERVER kompyuter topildi, lekin CYLABEX unda ishlamayapti yoki port boshqa ({url}). SERVER'da CYLABEX'ni oching.";
        if (socket?.SocketErrorCode is SocketError.NetworkUnreachable or SocketError.HostUnreachable or SocketError.HostNotFound)
            return $"SERVER manzili topilmadi ({url}). Bu kompyuter tarmoqqa ulanganmi, Sozlamalar → Tarmoq'dagi «Server IP» to'g'rimi?";

        // For other HTTP failures, the inner exception's message is returned instead of the
        // wrapper's.
        if (ex is HttpRequestException hre && hre.InnerException != null)
            return hre.InnerException.Message;

        return ex.Message;
    }
}
