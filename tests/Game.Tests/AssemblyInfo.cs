// The Unity stand-in is one global player: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
