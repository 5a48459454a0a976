namespace Garvetix.Ships.Resources;

partial class ResourceManager
{
	/// <summary>
	/// What <see cref="CheckSource"/> checks a source against: the sink looking for it.
	/// </summary>
	private struct SourceCheckArgs
	{
		public SinkInfo sink;

		public SourceCheckArgs(SinkInfo sink)
		{
			this.sink = sink;
		}
	}
}
