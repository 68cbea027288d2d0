/*
 * Holds the outcome of an operation: a success or failure state and a list of messages that starts
 * empty.
 */
using System.Collections.Generic;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    public enum ResultState
    {
        Failure = 0,
        Success = 1,
    }

    public record Result
    {
        public Result(ResultState state)
        {
            State = state;
        }

        public ResultState State { get; internal set; }
        public List<string> Messages { get; internal set; } = new List<string>();
    }
}
