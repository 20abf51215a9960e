using Proxies.Tests;

namespace App.Tests;

/// <summary>
/// The tests that start the app. They run one at a time: the app allows one instance per session,
/// and they share one DESC server stand-in.
/// </summary>
[CollectionDefinition("app", DisableParallelization = true)]
public sealed class AppCollection : ICollectionFixture<DescServerFixture>;
