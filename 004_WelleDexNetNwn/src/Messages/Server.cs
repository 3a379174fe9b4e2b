namespace WelleDex.Net.Nwn.Messages
{
}
