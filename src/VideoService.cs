/*
 * Runs as a Windows service that hosts two media servers, one built on MpegHandler for video and
 * one on Mp3Handler for audio. The constructor creates both servers and gives each its own
 * WebClientValidator. OnStart re-reads appSettings, loads each server's settings, applies buffer
 * and queue sizes, then starts it; the audio server starts only when the EnableAudio setting is
 * true. OnStop stops whichever servers report they are working. The installer class registers the
 * service under Program.SVC_NAME to run as LocalSystem and start automatically.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using SharpBroadcast;

namespace WebVideoServer
{
    class VideoService : ServiceBase
    {
        /// <summary>
        /// 必须的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Both servers are created once per service instance and reused by every OnStart and
        /// OnStop.
        /// </summary>
        private IMediaServer m_VideoServer;
        private IMediaServer m_AudioServer;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Service Code
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "VideoService";
        }
        #endregion

        public VideoService()
        {
            InitializeComponent();

            if (m_VideoServer == null)
            {
                m_VideoServer = new MediaServer<MpegHandler>(CommonLog.GetLogger());
            }
            if (m_AudioServer == null)
            {
                m_AudioServer = new MediaServer<Mp3Handler>(CommonLog.GetLogger());
            }

            // Validators are attached here, before any OnStart call starts a server.
            if(m_VideoServer != null) m_VideoServer.SetClientValidator(new WebClientValidator());
            if (m_AudioServer != null) m_AudioServer.SetClientValidator(new WebClientValidator());
        }

        protected override void OnStart(string[] args)
        {
            // Forces appSettings to be read again from the config file, so edits made while the
            // service was stopped apply on the next start without restarting the process.
            ConfigurationManager.RefreshSection("appSettings");
            CommonLog.Info("=== Media Server is starting ===");
            
            // Start Video Server
            ServerSetting videoSetting = ServerSetting.Reload(CommonLog.GetLogger(), "Video");
            if (m_VideoServer != null)
            {
                m_VideoServer.OutputBufferSize = videoSetting.OutputBufferSize;
                m_VideoServer.OutputQueueSize = videoSetting.OutputQueueSize;

                m_VideoServer.Start(videoSetting.InputPort,
                                videoSetting.OutputPort, videoSetting.InputWhitelist);
                // Only success is logged; if the server is not working after Start, nothing is
                // logged here.
                if (m_VideoServer.IsWorking())
                {
                    CommonLog.Info("Video Server is working on port " + m_VideoServer.InputPort
                        + " (input) and port " + m_VideoServer.OutputPort + " (output) ... ");
                }
            }

            // Start Audio Server
            bool enableAudio = false;
            // Convert.ToBoolean accepts "true" or "false" in any letter case; any other text
            // throws a FormatException, which the empty catch swallows, leaving audio disabled.
            try
            {
                System.Collections.Specialized.NameValueCollection list = ConfigurationManager.AppSettings;
                if (list.AllKeys.Contains("EnableAudio")) //返回集合中的所有键
                {
                    enableAudio = Convert.ToBoolean(list["EnableAudio"]);
                }
            }
            catch
            {}
            // Audio settings are read only when audio is enabled.
            if (enableAudio && m_AudioServer != null)
            {
                ServerSetting audioSetting = ServerSetting.Reload(CommonLog.GetLogger(), "Audio");
                m_AudioServer.OutputBufferSize = audioSetting.OutputBufferSize;
                m_AudioServer.OutputQueueSize = audioSetting.OutputQueueSize;
                // The audio server also gets a cache queue size, which the video server is never
                // given.
                m_AudioServer.CacheQueueSize = audioSetting.CacheQueueSize;

                m_AudioServer.Start(audioSetting.InputPort,
                                audioSetting.OutputPort, audioSetting.InputWhitelist);
                if (m_AudioServer.IsWorking())
                {
                    CommonLog.Info("Audio Server is working on port " + m_AudioServer.InputPort
                        + " (input) and port " + m_AudioServer.OutputPort + " (output) ... ");
                }
            }
        }

        protected override void OnStop()
        {
            // The IsWorking checks skip servers that never started, such as the audio server when
            // it is disabled.
            if (m_VideoServer != null && m_VideoServer.IsWorking())
                m_VideoServer.Stop();
            if (m_AudioServer != null && m_AudioServer.IsWorking())
                m_AudioServer.Stop();
            CommonLog.Info("=== Media Server stopped ===");
        }
    }

    /// <summary>
    /// RunInstaller(true) lets installation tools find this installer in the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class WebVideoServiceInstaller : Installer
    {
        public WebVideoServiceInstaller()
        {
            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();

            //set the privileges
            processInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.DisplayName = Program.SVC_NAME;
            // The service is set to start automatically when Windows boots.
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            serviceInstaller.ServiceName = Program.SVC_NAME;

            this.Installers.Add(processInstaller);
            this.Installers.Add(serviceInstaller);
        }
    }
}
