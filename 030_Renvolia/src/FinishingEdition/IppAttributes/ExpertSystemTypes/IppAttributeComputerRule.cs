/*
 * Adapts a delegate into an expert-system rule: when a runner calls Action, the rule requires that
 * runner to be an IppAttributeComputerRunner, takes its current printer attributes and hands them,
 * with the rule parameters and cancellation token, to Execution. The task Execution returns
 * becomes the rule's result.
 */
using Renvolia.ExpertSystem;
using System.Threading.Tasks;
using System.Threading;
using Renvolia.Serialization.Json;
using NodaTime;

namespace Renvolia.FinishingEdition.IppAttributes.ExpertSystemTypes
{
    public class IppAttributeComputerRule : ExpertSystemRule
    {
        /// <summary>
        /// Receives the rule parameters first, then the runner's printer attributes, then the
        /// token.
        /// </summary>
        public System.Func<JsonObject, JsonObject, CancellationToken, Task<DetectedValue>> Execution;
        public override Task<DetectedValue> Action(JsonObject param, ExpertSystemRunner runner, CancellationToken ct)
        {
            if(runner is IppAttributeComputerRunner ippRunner)
            {
                if (ippRunner.PrinterAttributes == null)
                {
                    Diagnostics.Contracts.ThrowHelper.ThrowInvalidOperationException(
                        "PrinterAttributes are missing...");
                }

                return Execution(param, ippRunner.PrinterAttributes, ct);
            }
            throw Diagnostics.Contracts.ThrowHelper.InvalidOperationException("Invalid runner type...");
        }
    }
}
