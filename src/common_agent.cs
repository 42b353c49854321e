/*
 * Asynchronous callback that PLCClient uses to send gateway updates and hands to each connector it
 * creates.
 */
using System.Threading.Tasks;
using Gateway;

namespace common_agent
{
    public delegate Task PublishUpdate(Update update);
}
