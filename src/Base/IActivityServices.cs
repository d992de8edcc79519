/*
 * Contract for a host activity that exposes pause-button text, progress-bar state, help text and
 * download status, plus handlers for pause, Wi-Fi settings and resume actions.
 */
namespace PELRILOR.Base
{
    public interface IActivityServices
    {
        string pauseButton_text { get; }
        float progressBar_Progress { get; }
        int progressBar_Max { get; }
        object wifiOnly { get; }
        string help_window_text { get; }
        bool expansionPackDownloaded { get; }

        void onPauseClick();
        void onWiFiSettingsButton();
        void onResumeCell();
    }
}
