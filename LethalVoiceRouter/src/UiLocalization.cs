/*
 * Translates UI strings to Korean when enabled, using a fixed table keyed by the exact English
 * text. Text looks up a plain string and falls back to the English input when the feature is off
 * or no key matches. Format translates the composite format string of an interpolated string
 * before substituting its arguments, so one table entry covers every value of its placeholders.
 * The table is static and shared, while each instance carries its own on/off flag.
 */
using System.Collections.Generic;
using System.Globalization;
using System;

namespace LethalVoiceRouter;
internal sealed class UiLocalization
{
    /// <summary>
    /// Fixed at construction and changed by no member, so an instance translates either every
    /// lookup or none.
    /// </summary>
    private readonly bool enabled;
    internal UiLocalization(bool enabled) { this.enabled = enabled; }
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Off" and "OFF" are separate keys, and a string
    /// differing by one space, letter case or punctuation mark comes back in English rather than
    /// failing. When disabled, the dictionary is never consulted and even null is returned
    /// unchanged; when enabled, a null argument makes TryGetValue throw ArgumentNullException.
    /// </summary>
    internal string Text(string english) => enabled && Translations.TryGetValue(english, out string? translated) ? translated : english;
    /// <summary>
    /// english.Format is the composite string the compiler built, so $"Current input: {name}" is
    /// looked up as "Current input: {0}", and a specifier such as {0:F1} becomes part of the key.
    /// The translation must keep the same placeholder indexes, because string.Format throws
    /// FormatException when one refers past the supplied arguments. Arguments are formatted with
    /// the current culture, so numbers use that culture's separators. Disabled, the same call
    /// yields "Current input: Mic" for name "Mic".
    /// </summary>
    internal string Format(FormattableString english) => string.Format(CultureInfo.CurrentCulture, Text(english.Format), english.GetArguments());

    /// <summary>
    /// Keys are the English UI texts, including embedded line breaks and placeholders, and values
    /// are shown in their place. Entries use index-initializer syntax, which assigns through the
    /// indexer, so a repeated key would silently overwrite the earlier value instead of throwing
    /// when the type initializes. Only Format fills the {0}, {1} and {2} slots; passed to Text,
    /// those entries would come back with the braces left literally. Plain and formatted forms such
    /// as "Disconnected device" and "Disconnected device [{0}]" are separate keys, one per call
    /// form.
    /// </summary>
    private static readonly Dictionary<string, string> Translations = new(StringComparer.Ordinal)
    {
        ["> Back"] = "> 닫기", ["> Clear Voice"] = "> 클리어 보이스", ["> Microphone Input"] = "> 마이크 입력", ["> Output"] = "> 출력",
        ["> Refresh devices"] = "> 장치 새로고침", ["> Refresh microphones"] = "> 마이크 목록 새로고침", ["ABOUT INPUT"] = "사용 안내", ["APPLIED STATUS"] = "적용 상태",
        ["AUDIO SETTINGS"] = "출력 설정", ["Bypasses input noise suppression, RNNoise, automatic gain and echo processing.\nExtends the normal voice filter to 20 kHz; radio and situational effects remain.\nOther players need Clear Voice enabled for improved transmission quality."] = "게임의 마이크 잡음 억제·RNNoise(신경망 기반 잡음 억제)·자동 음량 보정·에코 제거를 우회합니다.\n일반 음성 필터는 20 kHz로 확장하고 무전기·상황 효과는 유지합니다.\n상대방도 클리어 보이스를 켜야 송신 음질이 개선됩니다.",
        ["CAPTURE WAITING"] = "캡처 대기", ["Choose a device for separated voice."] = "분리된 음성을 출력할 장치를 선택합니다.", ["Clear Voice"] = "클리어 보이스", ["CLEAR VOICE ACTIVE"] = "클리어 보이스 사용 중",
        ["CLEAR VOICE ACTIVE / Restart to apply change"] = "클리어 보이스 사용 중 · 변경은 게임 재시작 후 적용", ["CLEAR VOICE OFF / Original voice"] = "클리어 보이스 꺼짐 · 기존 음성 사용",
        ["CLEAR VOICE OFF / Original voice / Restart to apply change"] = "클리어 보이스 꺼짐 · 기존 음성 사용 · 변경은 게임 재시작 후 적용",
        ["CLEAR VOICE SETTINGS"] = "클리어 보이스 설정", ["Could not list Windows audio devices. Check connections and refresh the device list below. Details: {0}"] = "Windows 오디오 장치 목록을 불러오지 못했습니다. 장치 연결 상태를 확인하고 아래 장치 새로고침을 누르세요. 세부 정보: {0}",
        ["Could not open the selected microphone for preview. Check the device and refresh the list to retry."] = "선택한 마이크를 미리보기로 열지 못했습니다. 장치를 확인한 뒤 목록 새로고침으로 다시 시도하세요.", ["Current device"] = "현재 장치", ["Current input: {0}"] = "현재 사용 중: {0}",
        ["Default output device"] = "Windows 기본 출력 장치", ["Disconnected device"] = "연결되지 않은 장치", ["Disconnected device [{0}]"] = "연결되지 않은 장치 [{0}]", ["Disconnected microphone"] = "연결되지 않은 입력 장치", ["Disconnected microphone [{0}]"] = "연결되지 않은 입력 장치 [{0}]",
        ["Disconnected selections are kept. Refresh after reconnecting to retry microphone capture."] = "연결이 끊긴 선택은 보존됩니다. 다시 연결한 뒤 목록을 새로고침하면 캡처도 재시도합니다.", ["Discover newly connected output and input devices."] = "새로 연결한 출력·입력 장치를 검색합니다.", ["Enable / disable changes require a game restart."] = "사용 여부 변경은 게임 재시작 후 적용됩니다.",
        ["Enable Clear Voice"] = "클리어 보이스 사용", ["Enable Clear Voice to display the encoder bitrate and FEC status.\nSaved bitrate and FEC settings take effect after the feature is enabled."] = "클리어 보이스를 켜면 실제 인코더 비트레이트와 오류 정정(FEC) 상태를 표시합니다.\n저장된 비트레이트와 FEC는 기능을 활성화한 뒤 적용됩니다.", ["Enable voice separation to choose a device."] = "음성 분리를 켜면 장치를 선택할 수 있습니다.",
        ["GAME OUTPUT / {0}"] = "게임 출력 · {0}", ["GAME OUTPUT / Original game output"] = "게임 · 기존 게임 출력 사용", ["GAME OUTPUT / Switching or retrying"] = "게임 출력 전환 또는 재시도 중", ["Game output device"] = "게임 소리 출력 장치", ["GAME OUTPUT DEVICE"] = "게임 소리 출력 장치",
        ["General"] = "일반", ["Input"] = "입력", ["Input device {0}"] = "입력 장치 {0}", ["Maximum voice queue (ms)"] = "최대 음성 대기열 (ms)", ["Microphone capture is not running. Refresh the list to retry."] = "마이크 캡처가 실행 중이 아닙니다. 목록 새로고침으로 다시 시도하세요.", ["Microphone capture is running, but the device name is unavailable."] = "마이크 캡처는 진행 중이며 장치 이름을 확인할 수 없습니다.",
        ["Microphone device discovery failed. Check the game log."] = "마이크 입력 장치를 검색하지 못했습니다. 게임 로그를 확인하세요.", ["MICROPHONE INPUT LEVEL"] = "마이크 입력 레벨", ["No default playback device was found. Enable and set one as default in Windows Settings > System > Sound, then choose Refresh devices below. (0x80070490)"] = "기본 재생 장치를 찾지 못했습니다. Windows 설정 > 시스템 > 소리에서 출력 장치를 활성화하고 기본값으로 지정한 뒤, 아래 장치 새로고침을 누르세요. (0x80070490)",
        ["Off"] = "꺼짐", ["OFF"] = "꺼짐", ["Off · using game defaults"] = "비활성 · 게임 기본 음성 설정 사용", ["On"] = "켜짐", ["ON"] = "켜짐", ["Open settings"] = "설정창 열기", ["Open the settings window to view output status and device lists."] = "출력 상태와 장치 목록을 확인할 수 있는 설정창을 엽니다.", ["Open: {0} · Close: ESC"] = "열기: {0} · 닫기: ESC",
        ["Original game output"] = "기존 게임 출력", ["Output"] = "출력", ["Output buffer (ms)"] = "출력 버퍼 (ms)", ["Output buffer:"] = "출력 버퍼", ["Output device {0}"] = "출력 장치 {0}", ["Output settings window"] = "별도 출력 설정창", ["PATCH FAILED / Original voice / See log"] = "적용 실패 · 기존 음성 사용 · 로그를 확인하세요", ["RECONNECTING / Game output"] = "음성 출력 다시 연결 중 · 게임 출력으로 복구", ["RECONNECTING / Voice muted"] = "음성 출력 다시 연결 중 · 음성 음소거", ["Refresh"] = "다시 검색", ["Refresh device lists"] = "장치 목록 새로고침",
        ["Select game and voice devices separately. Voice errors mute voice. The output buffer applies to voice."] = "게임 소리와 음성의 장치를 각각 선택하세요. 음성 오류 시 음소거합니다. 출력 버퍼는 분리된 음성에 적용됩니다.",
        ["Select game and voice devices separately. Voice errors use game output. The output buffer applies to voice."] = "게임 소리와 음성의 장치를 각각 선택하세요. 음성 오류 시 게임 출력으로 복구합니다. 출력 버퍼는 분리된 음성에 적용됩니다.",
        ["Select game and voice outputs and your transmit microphone. Configure mono voice quality and FEC with Clear Voice. Enabling or disabling Clear Voice requires a game restart."] = "게임·음성 출력 장치와 송신 마이크를 선택하고, 클리어 보이스로 모노 음질과 FEC를 설정합니다. 클리어 보이스 활성화 변경은 게임 재시작 후 적용됩니다.", ["Selected device"] = "선택한 장치", ["Selected microphone"] = "선택한 마이크", ["Selected output device"] = "선택한 출력 장치",
        ["Send / receive FEC"] = "송수신 FEC 사용", ["Send FEC (forward error correction): {0} · Encoder report: {1}\nActual encoder values appear when voice transmission starts.\nMono · 48 kHz · 20 ms\nTraffic varies with input, variable bitrate (VBR) and FEC.\nPacket loss concealment (PLC) remains enabled when FEC is off.\nFrames blocked by the packet limit: {2}"] = "송신 FEC(전방 오류 정정): 설정 {0} · 인코더 보고: {1}\n음성 송신을 시작하면 실제 인코더 값이 표시됩니다.\n모노 · 48 kHz · 20 ms\n실제 전송량은 입력·가변 비트레이트(VBR)·FEC에 따라 달라집니다.\nFEC를 꺼도 패킷 손실 은폐(PLC)는 유지됩니다.\n패킷 제한으로 차단된 프레임: {2}", ["Separate voice"] = "음성 분리 사용", ["Separate voice output"] = "음성 출력 분리 사용",
        ["Settings shortcut"] = "설정창 단축키", ["SIGNAL DETECTED"] = "입력 감지", ["Target bitrate (kbps)"] = "목표 비트레이트 (kbps)", ["Target bitrate:"] = "목표 비트레이트", ["Target bitrate: {0} kbps\nEncoder bitrate: {1}"] = "목표 비트레이트: {0} kbps\n인코더 비트레이트: {1}", ["Transmit microphone"] = "송신 마이크", ["Use game output on voice device errors"] = "음성 장치 오류 시 게임 출력으로 복구", ["Use game setting"] = "게임 설정 사용",
        ["Use game setting to follow the game's microphone choice. Select another device to use it for your voice. Changing the input briefly restarts voice capture."] = "게임 설정 사용을 선택하면 게임의 마이크 설정을 따릅니다. 다른 장치를 선택하면 본인 음성 송신에 사용합니다. 입력 장치를 바꾸면 음성 캡처가 잠시 재시작됩니다.",
        ["Voice error: use game output"] = "음성 오류 시 게임 출력 복구", ["VOICE INPUT DEVICE"] = "송신 마이크 입력 장치", ["VOICE OUTPUT / {0}"] = "음성 출력 중 · {0}", ["Voice output device"] = "음성 출력 장치", ["VOICE OUTPUT DEVICE"] = "음성 출력 장치",
        ["VOICE SEPARATION OFF / Game output"] = "음성 분리 꺼짐 · 기존 게임 출력 사용",
        ["Voice volume multiplier"] = "음성 음량 배율", ["Voice volume:"] = "음성 음량", ["WAITING"] = "입력 대기", ["Waiting for voice"] = "송신 대기",
    };
}
