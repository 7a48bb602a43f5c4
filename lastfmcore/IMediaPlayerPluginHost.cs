/*
 * Contract the host offers plugins: logging a message tagged with the plugin that wrote it, plus
 * disposal.
 */
using System;

namespace lastfmcore
{
	public interface IMediaPlayerPluginHost : IDisposable
	{
		void Log(string sMessage, IMediaPlayerPlugin Plugin);
	}
}
