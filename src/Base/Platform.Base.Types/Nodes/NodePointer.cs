namespace SolviLix.Platform.Base.Types.Nodes
{
    /// <summary>
    /// Points at a node as "&lt;actor service&gt;/&lt;node&gt;".
    /// </summary>
    public class NodePointer
    {
        public NodePointer(string pointer)
        {
            int separator = pointer.IndexOf('/');
            this.Service = separator < 0 ? null : pointer.Substring(0, separator);
        }

        /// <summary>
        /// The actor service, or null for the application's default one.
        /// </summary>
        public string Service { get; }
    }
}
