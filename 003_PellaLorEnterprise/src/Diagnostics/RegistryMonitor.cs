using System;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace PellaLor.Enterprise.Diagnostics
{
	/// <summary>
	/// Raises RegChanged when the values of a registry key change. The key is read again every
	/// second and its values compared with the last reading.
	/// </summary>
	public class RegistryMonitor : IDisposable
	{
		public event EventHandler RegChanged;

		private string keyPath;
		private string lastValues;
		private Timer timer;

		public RegistryMonitor( RegistryKey key )
		{
			// The caller may close its key, so the path below HKEY_LOCAL_MACHINE is kept instead.
			keyPath = key.Name.Substring( key.Name.IndexOf( '\\' ) + 1 );
			lastValues = ReadValues();
			timer = new Timer( new TimerCallback( Poll ), null, 1000, 1000 );
		}

		private string ReadValues()
		{
			StringBuilder values = new StringBuilder();
			using ( RegistryKey key = Registry.LocalMachine.OpenSubKey( keyPath ) )
			{
				if ( key == null ) return "";
				foreach ( string name in key.GetValueNames() )
				{
					object value = key.GetValue( name );
					values.Append( name ).Append( '=' ).Append( value is string[] ? string.Join( "\n", (string[]) value ) : Convert.ToString( value ) ).Append( '\0' );
				}
			}
			return values.ToString();
		}

		private void Poll( object state )
		{
			string values = ReadValues();
			if ( values == lastValues ) return;
			lastValues = values;
			if ( RegChanged != null ) RegChanged( this, EventArgs.Empty );
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
