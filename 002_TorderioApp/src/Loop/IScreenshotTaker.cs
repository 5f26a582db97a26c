/*
 * Declares a cancellable asynchronous screenshot operation, with an optional high-risk flag that
 * defaults to false.
 */
using System.Threading.Tasks;
namespace Torderio.App.Loop;

public interface IScreenshotTaker
{
    Task TakeAsync(System.Threading.CancellationToken ct, bool highRisk = false);
}
