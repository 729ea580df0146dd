/*
 * Reads and updates a single AutoReplyModel; neither method takes a key.
 */
using TransApp.Core.Models;

namespace TransApp.Core.Service
{
    public interface IAutoReplyService
    {
        AutoReplyModel GetAutoReply();
        void Update(AutoReplyModel model);
    }
}
