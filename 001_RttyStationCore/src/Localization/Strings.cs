using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RttyStation.Core.Localization;

/// <summary>
/// Localized UI strings. COLUMNS ORDER: en, ja. Placeholders are {0},{1},...
/// </summary>
public static partial class Strings
{
    /// <summary>
    /// Position in Languages, and therefore the column read from every Table row. It starts at 0,
    /// so English is shown until Current is set.
    /// </summary>
    private static int _index;
    /// <summary>
    /// The order here must match the column order in every Table row. A new language needs a new
    /// column in each row, or T throws IndexOutOfRangeException for any row that is too short.
    /// </summary>
    public static readonly string[] Languages = ["en", "ja"];

    public static string Current
    {
        get => Languages[_index];
        // Any value not in Languages, including null or a different case such as "JA", falls back
        // to index 0 ("en") instead of throwing.
        set { var i = Array.IndexOf(Languages, value); _index = i < 0 ? 0 : i; }
    }

    /// <summary>
    /// Dictionary enumeration order is unspecified, so callers should not rely on the keys matching
    /// the declaration order below.
    /// </summary>
    public static IEnumerable<string> Keys => Table.Keys;

    /// <summary>
    /// The lookup is case-sensitive and uses the current language's column only. It never falls
    /// back to English when a cell is merely untranslated.
    /// </summary>
    public static string T(string key) =>
        Table.TryGetValue(key, out var cols) ? cols[_index] : key;   // missing key -> show the key itself

    /// <summary>
    /// The invariant culture keeps numbers formatted the same in both languages, so 1.5 renders as
    /// "1.5", never "1,5". A string with more placeholders than args throws FormatException. A
    /// missing key is formatted too, so a key containing braces would be parsed as a format string.
    /// </summary>
    public static string T(string key, params object[] args) =>
        string.Format(CultureInfo.InvariantCulture, T(key), args);

    /// <summary>
    /// Ignores Current. An unsupported language returns the key itself, not English, which differs
    /// from the Current setter.
    /// </summary>
    public static string Get(string key, string language) =>
        Table.TryGetValue(key, out var cols) && Array.IndexOf(Languages, language) is var i && i >= 0
            ? cols[i]
            : key;

    // settings "auto" -> device language if supported else English
    public static string Resolve(string? configured)
    {
        // An explicit supported code wins. "auto", null or any other value falls through to the
        // device language. The match is case-sensitive.
        if (configured is not null && Languages.Contains(configured)) return configured;
        // This is the neutral code, so "ja-JP" gives "ja". Under the invariant culture the value
        // is "iv", which is unsupported and ends up as English.
        var cc = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // Only returns a code and never changes _index. The caller has to assign the result to
        // Current for it to take effect.
        return Languages.Contains(cc) ? cc : "en";
    }

    /// <summary>
    /// Each value needs exactly one entry per Languages item, in that order. A repeated key in this
    /// initializer overwrites the earlier one silently, because indexer assignment is used, not
    /// Add. Both columns of a row should use the same placeholder numbers, for example {0} and {1}
    /// in snack.switched.subtitle, or formatting one language can throw while the other works.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new()
    {
        // --- Main ---
        ["title"] = ["RTTY Station", "RTTY Station"],
        ["hint.center_hold"] = ["Enter text to transmit", "送信する文字を入力"],
        ["repeat.title"] = ["Repeat interval", "送信間隔"],
        ["repeat.subtitle"] = ["How often to repeat the message", "メッセージを繰り返す間隔"],
        ["repeat.apply"] = ["Apply", "適用"],
        ["repeat.cancel"] = ["Cancel", "キャンセル"],
        ["repeat.min_suffix"] = ["min", "分"],
        ["temporary_off"] = ["turn off temporarily", "一時的にOFFにする"],
        ["temporary_off.message"] = ["Sending stopped for {0} min", "送信を{0}分間停止しました"],

        // --- Buttons ---
        ["default_on"] = ["Turn ON", "ON にする"],
        ["default_off"] = ["Turn OFF", "OFF にする"],
        ["send_once"] = ["Send once", "1回送信する"],
        ["cancel"] = ["Cancel", "キャンセル"],
        ["stop"] = ["Stop", "停止"],
        ["snoozing"] = ["Snoozing", "一時停止中"],

        // --- TxState ---
        ["tx_state.off"] = ["No station active", "送信局なし"],
        ["tx_state.running"] = ["On air", "送信中"],
        ["tx_state.waiting"] = ["Waiting", "送信待機中"],

        // --- Settings ---
        ["settings.title"] = ["Settings", "設定"],
        ["settings.section.message"] = ["Message", "メッセージ"],
        ["settings.section.rtty"] = ["RTTY", "RTTY"],
        ["settings.section.safety"] = ["Safety", "自動送信設定"],
        ["settings.call_sign"] = ["Call sign", "呼び出し名"],
        ["settings.initial_message"] = ["Initial message", "初期メッセージ"],
        ["settings.initial_message.subtitle"] = ["Used each time on app start", "アプリ起動時に毎回採用されるメッセージ"],
        ["settings.suffix"] = ["Suffix", "サフィックス"],
        ["settings.suffix.subtitle"] = ["Appended after the message", "メッセージ末尾に付けるサフィックス"],
        ["settings.preamble"] = ["Header (preamble)", "ヘッダー (preamble)"],
        ["settings.preamble.subtitle"] = ["Idle pattern sent before CQ", "CQ の前に送るアイドル送信パターン"],
        ["settings.speed"] = ["Speed", "スピード"],
        ["settings.stop_bits"] = ["Stop bits", "ストップビット"],
        ["settings.baud_rate"] = ["Baud rate", "ボーレート"],
        ["settings.demo"] = ["Try sending sample text", "サンプル文字を送ってみる"],
        ["settings.demo.running_subtitle"] = ["Sending now", "実際に動いています"],
        ["settings.demo.idle_subtitle"] = ["Plays a short sample to check connection", "選んだスピードを短いサンプルで試す"],
        ["settings.wakelock"] = ["Keep screen awake", "画面をスリープさせない"],
        ["settings.wakelock.subtitle"] = ["On: keeps screen on while transmitting. Off: may dim after a while", "オン：送信中に画面を維持。オフ：しばらくすると暗くなることがあります"],
        ["settings.ble_device"] = ["RTTY device", "使用するRTTYデバイス"],
        ["settings.ble_device.subtitle"] = ["Name of the device to use with Bluetooth", "Bluetooth接続で使うデバイスの名前"],
        ["settings.language"] = ["Language", "言語"],
        ["settings.language.subtitle"] = ["Display language", "表示言語を選択"],
        ["settings.auto_send"] = ["Auto-send rules", "自動送信ルール"],
        ["settings.auto_send.info"] = ["Up to two stations (T-A-BLE and T-A-CP) broadcast on their own. A second BlueTooth RTTY device lets one phone run them at the same time.", "T-A-BLE と T-A-CP の 2 局まで、ルールに従って自動で送信できます。2 台目の BlueTooth RTTY 機器を使うと、1 台のスマホで同時送信が可能です。"],
        ["settings.about"] = ["About", "このアプリについて"],

        // --- Schedule ---
        ["schedule.section"] = ["Schedule", "スケジュール"],
        ["schedule.table_header.station"] = ["Station", "局"],
        ["schedule.table_header.start"] = ["Start", "開始"],
        ["schedule.table_header.end"] = ["End", "終了"],
        ["schedule.table_header.interval"] = ["Interval", "間隔"],
        ["schedule.table_header.budget"] = ["Budget", "上限"],
        ["schedule.row.off"] = ["OFF", "OFF"],
        ["schedule.row.off.subtitle"] = ["Never sends", "送信しません"],
        ["schedule.row.always"] = ["All day", "終日"],
        ["schedule.row.always.subtitle"] = ["No time window", "時間帯の指定なし"],
        ["schedule.row.fmt_start"] = ["From {0}", "{0} から"],
        ["schedule.row.fmt_until"] = ["Until {0}", "{0} まで"],
        ["schedule.window.display"] = ["{0}-{1}", "{0}-{1}"],
        ["schedule.station.tabble"] = ["T-A-BLE", "T-A-BLE"],
        ["schedule.station.tabcp"] = ["T-A-CP", "T-A-CP"],

        // --- Debug ---
        ["debug.title"] = ["Debug", "デバッグ"],
        ["debug.details"] = ["Details", "詳細"],
        ["debug.test_send"] = ["Test send", "テスト送信"],
        ["debug.test_send.idle"] = ["Send short dit and dah now", "短い dit と dah をいま送る"],
        ["debug.test_send.running"] = ["Sending now", "実際に走っています"],
        ["debug.send_log"] = ["Send log", "送信ログ"],
        ["debug.send_log.on.subtitle"] = ["Recorded while the screen is open", "この画面を開いている間に記録するよ"],
        ["debug.send_log.off.subtitle"] = ["Press the button below to reveal the controls", "下のボタンを押すと操作できます"],
        ["debug.diff"] = ["Carrier-mode / ASCII differences between the two manuals", "2つのマニュアルにあるキャリアモード・ASCII の差異"],

        // --- Snackbars ---
        ["snack.target_full"] = ["Already off", "すでに放送停止中"],
        ["snack.target_full.subtitle"] = ["Both slots are idle", "下の2枠とも空いています"],
        ["snack.off_regular"] = ["Turned OFF", "OFF にしました"],
        ["snack.off_regular.subtitle"] = ["Sent now", "即送信します"],
        ["snack.switched"] = ["Target switched to {0}", "送信対象を {0} に切り替え"],
        ["snack.switched.subtitle"] = [
            "Replaced {0} which was already on the same port ({1})",
            "{0}が同じポートを使用していたので入れ替えました ({1})",
        ],

        // --- Alerts ---
        ["alert.ptt_busy.title"] = ["Another app is using the target port", "対象ポートを使用中のアプリがある"],
        ["alert.ptt_busy.body.ble"] = [
            "Control from this app is unstable. Either quit the other app manually, or turn Bluetooth off and on.",
            "このアプリからの操作が不安定です。相手に回線を譲るか、Bluetooth を一度 OFF/ON してください。",
        ],
        ["alert.ptt_busy.body.cp"] = [
            "Control from this app is unstable. Please operate in KISS mode only on the station you are currently using this app with.",
            "このアプリからの操作が不安定です。このアプリを使う時は、使用するデバイスだけKISSモードに設定してください。",
        ],

        // --- Edit message ---
        ["edit.create"] = ["Create text", "文章を作成"],
        ["edit.title"] = ["Edit message", "送信文字を編集"],
        ["edit.done"] = ["Done", "編集完了"],

        // --- Text editor ---
        ["editor.preview"] = ["Preview", "プレビュー"],
        ["editor.back"] = ["Back", "戻る"],
        ["editor.send"] = ["Send", "送信"],
        ["editor.settings"] = ["Text editor settings", "文章編集設定"],
        ["editor.help"] = ["input guide", "入力方法ガイド"],

        // --- Font ---
        ["font.title"] = ["Select font", "フォント選択"],
        ["font.select"] = ["Select", "選択する"],

        // --- Reverb ---
        ["reverb.title"] = ["Reverb", "リバーブ"],

        // --- KeyHelp ---
        ["keyhelp.title"] = ["Keyboard Guide", "キーボード ガイド"],
        ["keyhelp.eyebrow"] = ["T-A-CP advanced editor", "T-A-CP アドバンスドエディター"],
        ["keyhelp.look"] = ["How keys look", "キーの見た目"],
        ["keyhelp.footer"] = ["Press and drag across the board to draw — edits apply when you release.", "盤面上でそのままドラッグしても描けます。"],
        ["keyhelp.legend.font"] = ["Font", "フォント"],
        ["keyhelp.legend.reverb"] = ["Reverb", "リバーブ"],
        ["keyhelp.legend.coord"] = ["Coordinate", "座標"],
        ["keyhelp.legend.charset"] = ["Character set", "文字セット"],
        ["keyhelp.legend.chip"] = ["Chip", "チップ"],
        ["keyhelp.tap"] = ["Tap a key to send that character", "タップ / キーを送る"],
        ["keyhelp.drag"] = ["Drag across the board to draw", "盤面をドラッグして描く"],
        ["keyhelp.dragX"] = ["Drag across the X coordinates to change it", "X 座標をドラッグ"],
        ["keyhelp.dragY"] = ["Drag down the Y coordinates to change it", "Y 座標をドラッグ"],
        ["keyhelp.tapChip"] = ["Tap a custom character", "文字チップをタップ"],
        ["keyhelp.reset"] = ["Reset", "リセット"],
        ["keyhelp.space"] = ["Space", "スペース"],
        ["keyhelp.backspace"] = ["Backspace", "BS"],
        ["keyhelp.clear"] = ["Clear", "クリア"],
        ["keyhelp.clearAll"] = ["Clear all", "すべて消去"],
        ["keyhelp.delete"] = ["Delete", "Del"],
        ["keyhelp.cursorRight"] = ["Cursor right", "カーソル右"],
        ["keyhelp.cursorLeft"] = ["Cursor left", "カーソル左"],
        ["keyhelp.carrier"] = ["Carrier", "搬送波"],
        ["keyhelp.markChar"] = ["Mark char", "任意"],

        // --- T-A-BLE ---
        ["table.title"] = ["Select character", "文字を選ぶ"],

        // --- Bluetooth ---
        ["ble.preparing"] = ["Preparing to send", "送信の準備　中"],
        ["ble.battery_low"] = ["Low battery", "電池　残量少"],
        ["ble.station_wait1"] = ["Waiting for admission, sending now", "承認を　待たずに　送信"],
        ["ble.station_wait2"] = ["Waiting for send (passive)", "送信を　許可　待ち"],
        ["ble.station_send"] = ["Send admitted", "送信を　許可　された"],

        // --- T-A-CP ---
        ["tabcp.report.entry"] = ["Entering KISS mode", "KISSモードに移行"],
        ["tabcp.report.existing"] = ["Detected existing KISS mode", "既存のKISSモードを検知"],
        ["tabcp.report.restart"] = ["Re-detecting KISS mode", "KISSモード再検出"],
        ["tabcp.report.reject_hold"] = ["REJECT on retry — holding until next user action", "再試行時にREJECT - 次入力まで中断"],
        ["tabcp.report.sync_hold"] = ["Sync unstable — holding until next user action", "同期が不安定のため、次入力まで中断"],
        ["tabcp.result.tx"] = ["Started sending", "送信が始まりました"],
        ["tabcp.result.enter"] = ["Entering KISS mode (again)", "再びKISSモードへ移行"],
        ["tabcp.reject.clear"] = ["No response to KISS probe on the cleared port", "消去されたポートでKISS検出に応答なし"],
        ["tabcp.reject.fe"] = ["KISS detection time limit exceeded (FE)", "KISS検出の時間切れ（FE）"],
        ["tabcp.label.send"] = ["Send in progress", "送信中"],
        ["tabcp.label.ready"] = ["Send ready", "送信準備中"],
        ["tabcp.display.tx"] = ["Red LED = on air / refreshing at no more than once per 2 seconds", "赤色LED＝送信中 / 送信中リフレッシュ 2秒以下"],
        ["tabcp.display.ready"] = ["Two reverse red LEDs = send enabled", "逆赤色LED２個＝送信可能"],
        ["tabcp.read.tx"] = ["Sending — progress not readable", "送信中 - 進捗は読み取れず"],
        ["tabcp.read.ready"] = ["Not started — progress not readable", "未開始 - 進捗は読み取れず"],
    };
}
