// The tests drive one WinForms window and shared settings folders at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
