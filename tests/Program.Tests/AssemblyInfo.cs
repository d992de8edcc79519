using Xunit;

// The game keeps its state in statics (DataBase, GameLogic, DataManager, the file managers): test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
