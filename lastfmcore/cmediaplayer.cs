/*
 * Loads media player plugins from DLLs through reflection and relays their track and progress
 * events to this host's own subscribers. The active plugin's file name comes from settings, with a
 * default chosen by OS version. StartMonitoring loads and initializes that plugin, then a radio
 * plugin from a fixed file name. While the radio plugin reports a current track, it takes over
 * CurrentTrack and the active plugin's events are held back. If the active plugin fails to load or
 * initialize, the compatibility plugin is saved as the setting and the application exits. Dispose
 * releases both plugins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace lastfmcore
{
  public class CMediaPlayer : IMediaPlayerPluginHost, IDisposable
  {
    public IList<string> AvailablePlugins = new List<string>();
    public IMediaPlayerPlugin ActivePlugin = null;
    public IMediaPlayerPlugin RadioPlugin = null;

    /// <summary>
    /// ActivePlugin must already be set by StartMonitoring unless the radio plugin currently has a
    /// track.
    /// </summary>
    public CTrackData CurrentTrack {
      get {
        if (!bIsRadioRunning)
          return ActivePlugin.CurrentTrack;
        else
          return RadioPlugin.CurrentTrack;
      }
    }

    /// <summary>
    /// The radio counts as running only while it is loaded and reports a non-null track; this one
    /// test routes CurrentTrack and gates the active plugin's events.
    /// </summary>
    private bool bIsRadioRunning {
      get {
        bool bIs = false;

        if (RadioPlugin != null)
          bIs = RadioPlugin.CurrentTrack != null;

        return bIs;
      }
    }

    #region Events
    /// <summary>
    /// The add and remove accessors are synchronized on the instance, so handlers subscribed from
    /// different threads are not lost.
    /// </summary>
    private MediaPlayerNewTrack m_MediaPlayerNewTrack;
    public event MediaPlayerNewTrack OnNewTrack {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add {
        m_MediaPlayerNewTrack += value;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove {
        m_MediaPlayerNewTrack -= value;
      }
    }

    private MediaPlayerProgress m_MediaPlayerProgress;
    public event MediaPlayerProgress OnPlaying {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add {
        m_MediaPlayerProgress += value;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove {
        m_MediaPlayerProgress -= value;
      }
    }

    private MediaPlayerError m_MediaPlayerError;
    public event MediaPlayerError OnError {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add {
        m_MediaPlayerError += value;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove {
        m_MediaPlayerError -= value;
      }
    }
    #endregion

    public CMediaPlayer()
    {
    }
    ~CMediaPlayer()
    {

    }

    /// <summary>
    /// Only the first type returned by GetTypes is checked, so the plugin class must be the
    /// assembly's first type; any exception during load, cast or construction is swallowed and null
    /// is returned.
    /// </summary>
    public IMediaPlayerPlugin LoadPlugin(String sFilename)
    {
      IMediaPlayerPlugin Plugin = null;

      try {
        Assembly asm = Assembly.LoadFrom(sFilename);
        Type t = asm.GetTypes()[0];

        Type[] Interfaces = t.GetInterfaces();
        Type ToCheck = null;
        foreach (Type tType in Interfaces) {
          // The match is by simple name only, so an interface of that name from another assembly
          // passes here and then fails the cast below, which yields null.
          if (tType.Name == "IMediaPlayerPlugin") {
            ToCheck = tType;
            break;
          }
        }
        if (ToCheck != null) {
          // Resolves the same type again by its full name and creates it with its parameterless
          // constructor; Host is set before the caller subscribes or initializes.
          Plugin = (IMediaPlayerPlugin)Activator.CreateInstance(asm.GetType(t.ToString()));

          Plugin.Host = this;
        }

        ToCheck = null;
        asm = null;
      }
      catch {

      }

      return Plugin;
    }

    /// <summary>
    /// Clearing the parameter affects only this local copy; the caller's reference still points at
    /// the disposed plugin.
    /// </summary>
    private void UnloadPlugin(IMediaPlayerPlugin PluginInstance)
    {
      if (PluginInstance != null)
      {
        PluginInstance.Dispose();
        PluginInstance = null;
      }
    }

    /// <summary>
    /// Creates a throwaway instance only to read its metadata, then disposes it; returns null when
    /// loading fails.
    /// </summary>
    public CPluginInfo GetPluginInfo(String sFilename)
    {
      CPluginInfo pi = null;

      IMediaPlayerPlugin mplPlugin = LoadPlugin(sFilename);
      if (mplPlugin != null)
      {
        pi = new CPluginInfo();
        // Stored with a leading backslash, e.g. "C:\App\snapiplugin.dll" becomes
        // "\snapiplugin.dll", the form that StartMonitoring appends to the assembly directory.
        pi.sFilename = "\\" + Path.GetFileName(sFilename);
        pi.sAuthor = mplPlugin.sAuthor;
        pi.sComaptibleWith = mplPlugin.sComaptibleWith;
        pi.sDescription = mplPlugin.sDescription;
        pi.sName = mplPlugin.sName;
        pi.sVersion = mplPlugin.sVersion;
        pi.bRequiresWM5 = mplPlugin.bRequiresWM5;
        pi.bHidePlugin = mplPlugin.bHidePlugin;
        pi.bSupportsPersistentNotifications = mplPlugin.bSupportsPersistentNotifications;

        UnloadPlugin(mplPlugin);
      }

      return pi;
    }

    /// <summary>
    /// Progress is re-raised with this host as sender, and only while the radio is not running.
    /// </summary>
    private void ActivePlugin_OnPlaying(object sender, EventArgs e) {
      if (!bIsRadioRunning) {
        if (sender == null)
          throw new Exception("One plugin does not set the sender argument in OnPlaying().");

        if (m_MediaPlayerProgress != null)
          m_MediaPlayerProgress(this, e);
      }
    }

    /// <summary>
    /// Gated the same way as progress, so new tracks from the active plugin are dropped while the
    /// radio plays.
    /// </summary>
    private void ActivePlugin_OnNewTrack(object sender, EventArgs e) {
      if (!bIsRadioRunning) {
        if (sender == null)
          throw new Exception("One plugin does not set the sender argument in OnNewTrack().");

        if (m_MediaPlayerNewTrack != null)
          m_MediaPlayerNewTrack(this, e);  // don't send the sender through (CurrentTrack would not work then)
      }
    }

    /// <summary>
    /// Clears first so repeated scans do not duplicate entries; the extension test is
    /// case-sensitive, so ".DLL" files are skipped.
    /// </summary>
    public void FindPlugins(String sPath)
    {
      this.AvailablePlugins.Clear();

      foreach (String sFile in Directory.GetFiles(sPath)) {
        FileInfo file = new System.IO.FileInfo(sFile);

        if (file.Extension.Equals(".dll")) {
          this.AvailablePlugins.Add(sFile);
        }
      }
    }

    public void Log(String sMessage, IMediaPlayerPlugin Plugin)
    {
      if (m_MediaPlayerError != null) {
        // Appends the plugin's name, e.g. "timeout (by X)"; with no OnError subscribers the
        // message is dropped.
        m_MediaPlayerError(this, sMessage + " (by " + Plugin.sName + ")");
      }
    }

    /// <summary>
    /// Handlers are attached before Initialize so events raised during initialization are relayed.
    /// </summary>
    public void StartMonitoring()
    {
      string sActivePlugin = this.GetActivePlugin();

      IMediaPlayerPlugin Plugin = null;
      Plugin = LoadPlugin(CTools.GetAssemblyDir() + sActivePlugin);

      if (Plugin != null) {
        Plugin.OnNewTrack += new MediaPlayerNewTrack(ActivePlugin_OnNewTrack);
        Plugin.OnPlaying += new MediaPlayerProgress(ActivePlugin_OnPlaying);

        try {
          // Assigned before Initialize so CurrentTrack can resolve if the plugin raises events
          // while initializing.
          this.ActivePlugin = Plugin;
          Plugin.Initialize();
        }

        catch (Exception ex) {
          // This only rewrites the setting; the fallback plugin is used on the next start.
          RestoreCompatibilityPlugin();

          MessageBox.Show("What happened? One selected media player interface caused an error on initialization. Check whether the interface is supported by your system.\r\n" +
              "What to do? The active interface has been reset to a more compatible one. Please restart Pocket Scrobbler.\r\n" +
              "Internal error message: " + ex.Message, "Media player initialization",
              MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);


          Application.Exit();
        }
      }
      else {
        RestoreCompatibilityPlugin();

        MessageBox.Show("What happened? One selected media player interface could not be loaded. \r\n" +
          "What to do? The active interface has been reset to a more compatible one. Please restart Pocket Scrobbler.", "Media player initialization",
          MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);

        Application.Exit();
      }

      LoadRadioPlugin();
    }

    /// <summary>
    /// Radio failures are reported but not fatal; RadioPlugin stays assigned even when Initialize
    /// throws.
    /// </summary>
    private void LoadRadioPlugin() {
      string sPath = CTools.GetAssemblyDir() + @"\radioplugin.dll";

      RadioPlugin = LoadPlugin(sPath);

      if (RadioPlugin != null) {
        RadioPlugin.OnNewTrack += new MediaPlayerNewTrack(RadioPlugin_OnNewTrack);
        RadioPlugin.OnPlaying += new MediaPlayerProgress(RadioPlugin_OnPlaying);

        try {
          RadioPlugin.Initialize();
        }
        catch (Exception ex) {
          MessageBox.Show("The radio plugin could not be loaded: " + ex.Message);
        }
      }
      else {
        MessageBox.Show("The radio plugin could not be loaded.");
      }
    }

    /// <summary>
    /// Radio events are forwarded without gating and with the radio plugin's own sender.
    /// </summary>
    void RadioPlugin_OnPlaying(object sender, EventArgs e)
    {
      if (m_MediaPlayerProgress != null)
        m_MediaPlayerProgress(sender, e);
    }

    void RadioPlugin_OnNewTrack(object sender, EventArgs e)
    {
      if (m_MediaPlayerNewTrack != null)
        m_MediaPlayerNewTrack(sender, e);
    }

    private void RestoreCompatibilityPlugin() {
      SetActivePlugin(@"\regplugin.dll");
    }

    /// <summary>
    /// The stored "MediaPlayerInterface" option overrides the default: regplugin below OS major
    /// version 5, snapiplugin otherwise. The value starts with a backslash.
    /// </summary>
    public String GetActivePlugin()
    {
      String sDefaultPlugin = "";

      if (CTools.GetOSVersion() < 5)
        sDefaultPlugin = "\\regplugin.dll";
      else
        sDefaultPlugin = "\\snapiplugin.dll";

      CSettings cSettings = new CSettings();
      string sPlugin = cSettings.GetOption("MediaPlayerInterface", sDefaultPlugin);
      cSettings = null;

      return sPlugin;
    }

    /// <summary>
    /// Only persists the choice; StartMonitoring reads it on the next run.
    /// </summary>
    public void SetActivePlugin(String sPlugin)
    {
      CSettings cSettings = new CSettings();
      cSettings.SetOption("MediaPlayerInterface", sPlugin);
      cSettings = null;
    }

    #region IDisposable Member

    public void Dispose()
    {
      if (this.ActivePlugin != null) {
        // Removing a new delegate instance works because delegate equality compares the target and
        // the method.
        this.ActivePlugin.OnNewTrack -= new MediaPlayerNewTrack(ActivePlugin_OnNewTrack);
        this.ActivePlugin.OnPlaying -= new MediaPlayerProgress(ActivePlugin_OnPlaying);
        this.ActivePlugin.Dispose();
        this.ActivePlugin = null;
      }

      if (this.RadioPlugin != null) {
        this.RadioPlugin.Dispose();
        this.RadioPlugin = null;
      }
    }

    #endregion
  }

  
}
