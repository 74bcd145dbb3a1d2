using System;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;

namespace Renvolia.Watchdoc.Printing.Win32.Powershell
{
	/// <summary>Runs a PowerShell command in its own runspace, relaying its information, progress and error records as they come</summary>
	public sealed class PowerShellEngine
	{

		/// <summary>Runs the command that <paramref name="build"/> sets up and returns its output; cancelling stops the pipeline</summary>
		public async Task<PSDataCollection<PSObject>> ExecuteAsync(Action<Builder> build, EventHandler<DataAddedEventArgs> informationDataAdded, EventHandler<DataAddedEventArgs> progressDataAdded, EventHandler<DataAddedEventArgs> errorDataAdded, CancellationToken ct)
		{
			using (var ps = PowerShell.Create())
			{
				build(new Builder(ps));
				if (informationDataAdded != null) ps.Streams.Information.DataAdded += informationDataAdded;
				if (progressDataAdded != null) ps.Streams.Progress.DataAdded += progressDataAdded;
				if (errorDataAdded != null) ps.Streams.Error.DataAdded += errorDataAdded;
				var output = new PSDataCollection<PSObject>();
				using (ct.Register(() => ps.Stop()))
				{
					await Task.Factory.FromAsync(ps.BeginInvoke<PSObject, PSObject>(null, output), ps.EndInvoke).ConfigureAwait(false);
				}
				return output;
			}
		}

		/// <summary>Adds the command and its named parameters to the pipeline; a null value leaves its parameter out</summary>
		public sealed class Builder
		{
			private readonly PowerShell m_powerShell;

			internal Builder(PowerShell powerShell)
			{
				m_powerShell = powerShell;
			}

			public Builder Command(string command, params (string paramName, object paramValue)[] args)
			{
				m_powerShell.AddCommand(command);
				foreach (var arg in args)
				{
					if (arg.paramValue != null) m_powerShell.AddParameter(arg.paramName, arg.paramValue);
				}
				return this;
			}
		}

	}
}
