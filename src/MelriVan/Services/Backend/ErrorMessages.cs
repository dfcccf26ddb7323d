/*
 * Turns an exception into one sentence for the user. It unwraps AggregateException first and
 * checks gateway error codes before the general timeout and network types.
 */
using System.Net.Http;
using MelriVan.Services.Backend;

namespace MelriVan.Backend;

/// <summary>把网关/网络异常转成给用户看的一句话。</summary>
public static class ErrorMessages
{
    public static string ReadableError(Exception ex)
    {
        // Recurses, so nested aggregates unwrap down to the innermost first inner exception.
        if (ex is AggregateException agg && agg.InnerException != null) return ReadableError(agg.InnerException);
        return ex switch
        {
            ObnevelApiException api when api.Code == -2 => "请求超时,请检查网络后重试",
            ObnevelApiException api when api.Code == -1 => "未连接服务器,请检查网络后重试",
            ObnevelApiException api => string.IsNullOrEmpty(api.Message) ? $"服务器错误({api.Code})" : api.Message,
            TimeoutException or TaskCanceledException => "请求超时,请检查网络后重试",
            HttpRequestException => "网络错误: " + ex.Message,
            _ => ex.Message,
        };
    }
}
