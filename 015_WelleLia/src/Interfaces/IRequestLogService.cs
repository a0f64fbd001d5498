/*
 * Internal contract for queueing request logs and sending metadata strings, started with a token.
 */
using System.Threading.Tasks;
using WelleLia.Models;

namespace WelleLia.Interfaces;

internal interface IRequestLogService
{
    void QueueLogAsync();
    void StartBackPlane(string token);
    Task SendMessageToQueueForWebAsync(string metaData);
}
