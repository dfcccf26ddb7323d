using System.Net.Http;
using System.Text.Json;

namespace MelriVan.Services.Backend;

/// <summary>接口返回了业务错误码时抛出。</summary>
public class ObnevelApiException : Exception
{
    /// <summary>接口错误码。</summary>
    public int Code { get; }
    /// <summary>登录被判定需要验证码:这不是失败,客户端把它翻译成发起一次验证。</summary>
    public bool NeedCaptcha { get; init; }

    /// <summary>登录成功但二次验证尚未完成;不要把这当账号/密码错误。</summary>
    public bool PendingBind { get; init; }

    /// <summary>账号已被封禁。封禁原因见 <see cref="BanReason"/>。</summary>
    public bool Banned { get; init; }
    /// <summary>封禁原因原文(后台录入),仅 <see cref="Banned"/> 为真时有值。</summary>
    public string BanReason { get; init; } = "";
    /// <summary>卡密解绑剩余天数。</summary>
    public int UnlockRemainingDays { get; init; }

    /// <summary>构造。</summary>
    public ObnevelApiException(int code, string message) : base(message) => Code = code;
}
