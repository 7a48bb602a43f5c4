/*
 * Declares the delegate signatures shared across the library: player errors, track changes,
 * progress, radio buffering, owner-drawn list items, sync-state changes, logging and download
 * completion.
 */
using System;

namespace lastfmcore
{
	public delegate void MediaPlayerError(object sender, string sMessage);
	public delegate void MediaPlayerNewTrack(object sender, EventArgs e);
	public delegate void MediaPlayerProgress(object sender, EventArgs e);
	public delegate void BufferingRadioEvent(object sender, BufferingEventArgs e);
	public delegate void CustomDrawEvent(object sender, System.Windows.Forms.ListViewItem Item, System.Drawing.Graphics Canvas, int yPos, int ItemIndex);
	/// <summary>
	/// Takes no arguments. CConnectionTrigger invokes it when the cradle state becomes
	/// Synchronizing.
	/// </summary>
	public delegate void ActiveSyncStatusChange();
	public delegate void LogEvent(object sender, LogEventArgs e);
	public delegate void FinishDownloadEvent(object sender, FinishEventArgs e);

}
