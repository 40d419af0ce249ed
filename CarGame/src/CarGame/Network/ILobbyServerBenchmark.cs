/*
 * Contract for benchmarking lobby servers: set a lobby factory that builds from a string and an
 * int, add servers, run the benchmarks as a coroutine, and read a sorted server list.
 */
using System.Collections;
using System.Collections.Generic;

namespace CarGame.Network
{
    public interface ILobbyServerBenchmark
    {
        void SetLobbyCreator(System.Func<string, int, ILobby> lobbyCreator);

        void AddServerForBenchmarking(string server);

        IEnumerator RunBenchmarks();

        IList<string> GetSortedServerList();
    }
}
