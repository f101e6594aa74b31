using Xunit;

// The add-in, the logger and the server stand-in keep process-wide state, and each test class
// starts its own; running them one at a time keeps their timings apart on a small machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
