// The libraries keep singletons and process-wide settings, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
