/*
 * Contract for a stoppable process that reports progress and calls back with its final state.
 */
using Quarevel.Misc;

namespace AldeFen.Processing
{
  public interface IProcess
  {
    void StartProcess(ProcessingDoneHandler callBack);
    void StopProcessing();
    ProgressNotifier ProgressMeter { get; set; }
  }

  public delegate void ProcessingDoneHandler(IProcess process, EProcessDoneState state);
}
