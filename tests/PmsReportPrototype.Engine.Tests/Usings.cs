global using Xunit;

// ReportBranding's company name is process-wide, and several tests set it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
