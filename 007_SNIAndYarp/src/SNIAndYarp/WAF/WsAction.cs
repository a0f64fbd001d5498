/*
 * Lists three actions, allow, log and block, numbered zero to two.
 */
using SNIAndYarp.WAF;

namespace SNIAndYarp.WAF;

public enum WsAction
{
    Allow,
    Log,
    Block
}
