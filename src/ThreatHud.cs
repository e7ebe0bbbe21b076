using UnityEngine;
using UnityEngine.UI;

namespace ScheduleIDifficultyOverhaul;

/// <summary>
/// Screen text in two screen-overlay canvases, created on first use (none before a scene exists).
/// "Difficulty Overhaul Threats" holds two lines, e.g. "Threat 75% | DEFEND Bungalow: 4 police /
/// 120s" and the gang status; it is active only while show is on and a status is set, and
/// otherwise inactive with both lines empty. Notices and replies use "Difficulty Overhaul Notice",
/// which Update hides 6 s after the last message.
/// </summary>
internal sealed class ThreatHud
{
    private const float NoticeSeconds = 6f;
    private GameObject? threats, notice;
    private Text? raidLine, gangLine, noticeLine;
    private Font? font;
    private float noticeShownAt;

    internal void Update(float now, float pressure, string raidStatus, string gangStatus, bool show)
    {
        if (notice != null && noticeLine != null && now - noticeShownAt >= NoticeSeconds)
        { noticeLine.text = ""; notice.SetActive(false); }
        var visible = show && (!string.IsNullOrEmpty(raidStatus) || !string.IsNullOrEmpty(gangStatus));
        if (threats == null || raidLine == null || gangLine == null)
        {
            if (!visible)
                return;
            threats = CreateCanvas("Difficulty Overhaul Threats");
            raidLine = AddLine(threats, 220f);
            gangLine = AddLine(threats, 190f);
        }
        var threat = visible ? $"Threat {(int)MathF.Round(DifficultyPolicy.Finite(pressure, 0f, 0f, 1f) * 100f)}%" : "";
        raidLine.text = !visible || string.IsNullOrEmpty(raidStatus) ? threat : $"{threat} | {raidStatus}";
        gangLine.text = visible ? gangStatus : "";
        threats.SetActive(visible);
    }

    internal void Notify(string message, float now)
    {
        if (notice == null || noticeLine == null)
        {
            notice = CreateCanvas("Difficulty Overhaul Notice");
            noticeLine = AddLine(notice, 150f);
        }
        noticeLine.text = message;
        notice.SetActive(true);
        noticeShownAt = now;
    }

    /// <summary>
    /// A command reply shows like a notice, on the same line.
    /// </summary>
    internal void Reply(string message, float now) => Notify(message, now);

    /// <summary>
    /// Destroys everything the HUD created; the next Update or Notify builds it again.
    /// </summary>
    internal void Dispose()
    {
        if (threats != null) UnityEngine.Object.Destroy(threats);
        if (notice != null) UnityEngine.Object.Destroy(notice);
        threats = notice = null;
        raidLine = gangLine = noticeLine = null;
    }

    private static GameObject CreateCanvas(string name)
    {
        var root = new GameObject(name);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 100;
        return root;
    }

    /// <summary>
    /// A centred line that never wraps, y pixels above the middle of the screen.
    /// </summary>
    private Text AddLine(GameObject canvas, float y)
    {
        var line = new GameObject(canvas.name + " Line");
        line.transform.SetParent(canvas.transform, false);
        line.transform.localPosition = new Vector3(0f, y, 0f);
        var text = line.AddComponent<Text>();
        if (font == null)
            font = Font.CreateDynamicFontFromOSFont("Arial", 20);
        text.font = font;
        text.fontSize = 20;
        text.alignment = TextAnchor.MiddleCenter;
        text.horizontalOverflow = HorizontalWrapMode.Overflow;
        return text;
    }
}
