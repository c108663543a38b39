namespace GalnoDex.Net.Adapter.PortDiscovery
{
    /// <summary>
    /// The Windows way for the runtime to report itself, to a message window of a known class.
    /// On other systems it adds no argument and reports nothing.
    /// </summary>
    internal class WindowClassDiscoverer : IWindowClassDiscoverer
    {
        private readonly RuntimeOptions runtimeOptions;

        public WindowClassDiscoverer(RuntimeOptions runtimeOptions)
        {
            this.runtimeOptions = runtimeOptions;
        }

        /// <summary>
        /// Never raised, since DiscoverRuntime does nothing.
        /// </summary>
        public event EventHandler<RuntimeDiscoveredEventArgs>? RuntimeDiscovered;

        /// <summary>
        /// Returns the arguments unchanged, so the runtime gets no window-class argument.
        /// </summary>
        public string UpdateRuntimeArguments(string arguments) => arguments;

        public void DiscoverRuntime()
        {
            // No window is made: the runtime's report reaches the adapter through NamedPipeDiscoverer on every system.
        }
    }
}
