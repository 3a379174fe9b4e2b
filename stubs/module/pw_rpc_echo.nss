// The module's RPC handler "echo" (POST /rpc/echo, when the RPC listener is turned on): answers with what it was sent.
void main()
{
    NWNXCall("NWNX_Obriza", "GetRpcRequest");
    string request = NWNXPopString();
    NWNXPushString("echo: " + request);
    NWNXCall("NWNX_Obriza", "SetRpcResponse");
}
