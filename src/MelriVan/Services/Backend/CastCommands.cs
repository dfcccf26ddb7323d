/*
 * Gathers the gateway request names and server push names as string constants, grouped by feature,
 * so every caller uses the same literal for each call. Every name is the cast. prefix followed by
 * lower-case words joined by underscores. CaptchaScene adds the scene string used when asking for
 * a password-reset captcha.
 */
namespace MelriVan.Services.Backend;

/// <summary>
/// 网关 api 名:请求名与服务端推送名(统一 cast. 前缀 + 下划线小写)。
/// 客户端与后端替身共用这一份,两边的名字不会分叉。
/// </summary>
public static class CastCommands
{
    // ---- 连接 / 会话 ----
    public const string CastPing = "cast.ping";
    /// <summary>
    /// The strings are sent exactly as written, so renaming one changes the name the server
    /// receives; constant names can change freely.
    /// </summary>
    public const string CastResume = "cast.resume";
    public const string CastCaptcha = "cast.captcha";
    public const string CastReportNonceDigest = "cast.report_nonce_digest";

    // ---- 账号 ----
    public const string CastCheckRegister = "cast.check_register";
    public const string CastSendRegisterSms = "cast.send_register_sms";
    public const string CastRegister = "cast.register";
    public const string CastLogin = "cast.login";
    public const string CastForgotPwdCheck = "cast.forgot_pwd_check";
    public const string CastForgotPwdReset = "cast.forgot_pwd_reset";
    public const string CastSendBindPhoneSms = "cast.send_bind_phone_sms";
    public const string CastBindPhone = "cast.bind_phone";
    public const string CastVar = "cast.var";
    public const string CastUserInfo = "cast.user_info";
    public const string CastChangePwd = "cast.change_pwd";

    // ---- 投屏设备 ----
    public const string CastMyDevices = "cast.my_devices";
    public const string CastRegisterDevice = "cast.register_device";
    public const string CastStartCast = "cast.start_cast";
    public const string CastStopCast = "cast.stop_cast";

    // ---- 套餐 / 订单 / 积分 ----
    public const string CastPlanList = "cast.plan_list";
    public const string CastPlanCategories = "cast.plan_categories";
    public const string CastPlanGrouped = "cast.plan_grouped";
    public const string CastCreateOrder = "cast.create_order";
    public const string CastOrderStatus = "cast.order_status";
    public const string CastMyOrders = "cast.my_orders";
    public const string CastRedeemCardKey = "cast.redeem_card_key";
    public const string CastPointLogs = "cast.point_logs";
    public const string CastMyInvites = "cast.my_invites";

    // ---- 积分商店 / 反馈 / 签到 / 抽奖 ----
    public const string CastShopItems = "cast.shop_items";
    public const string CastExchange = "cast.exchange";
    public const string CastMyExchanges = "cast.my_exchanges";
    public const string CastSubmitFeedback = "cast.submit_feedback";
    public const string CastMyFeedbacks = "cast.my_feedbacks";
    public const string CastDailyCheckIn = "cast.daily_check_in";
    public const string CastLotteryInfo = "cast.lottery_info";
    public const string CastLotteryDraw = "cast.lottery_draw";
    public const string CastMyLotteryLogs = "cast.my_lottery_logs";

    // ---- 通知 / 资源 ----
    public const string CastNotices = "cast.notices";
    public const string CastAckNotices = "cast.ack_notices";
    public const string CastResourceCategories = "cast.resource_categories";
    public const string CastResourceList = "cast.resource_list";
    public const string CastResourceDetail = "cast.resource_detail";
    public const string CastResourceDownload = "cast.resource_download";

    // ---- 服务端推送 ----
    public const string PushKicked = "cast.push_kicked";
    public const string PushNotice = "cast.push_notice";
    public const string PushPoints = "cast.push_points";
    public const string PushExchange = "cast.push_exchange";
    public const string PushPlanExpired = "cast.push_plan_expired";
    public const string PushNonce = "cast.push_nonce";
}

/// <summary>验证码场景(GetCaptchaAsync / CaptchaWindow 的 scene)。注册 = UiStrings.hss(),登录 = UiStrings.hjo()。</summary>
public static class CaptchaScene
{
    /// <summary>
    /// Passed unchanged as the scene argument, so it must match the scene name the server expects
    /// for password reset.
    /// </summary>
    public const string ForgotPwdChallenge = "forgot_pwd";
}
