/*
 * Declares the delegate type used to report progress with ProgressEventArgs.
 */
namespace AldeFen
{
  public delegate void MessageProgress(object o, ProgressEventArgs e);
}
