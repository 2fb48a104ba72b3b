/*
 * The tests share static state of the program (RowerEngine.Sorteio, environment settings), so
 * they run one at a time.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
