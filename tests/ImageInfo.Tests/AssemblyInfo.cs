using Xunit;

// TRService.Default (what is known of the loaded reference) is shared by the classes under test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
