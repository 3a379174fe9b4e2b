/*
 * Checks that CharacterSheetRefresh, attached to controls sharing one ClientSession, polls over a
 * loopback pair and reuses the version token from character-sheet notifications. The test plays
 * the server on the pair's second end: it sends control and notify messages and reads back the
 * client's requests. Each step asserts on the JSON body of the character request, and the process
 * quits with code 1 on the first failure.
 */
using System;using System.Collections.Generic;using System.Threading.Tasks;using System.Text.Json;using Godot;using WelleDex.Net;using WelleDex.Client.Gameplay;using WelleDex.Client.UI;namespace WelleDex.Client.Diagnostics;
/// Two visible controls attached to one client session: they share the received
/// sheet version, send one poll for both, stop polling when hidden or freed;
/// a controlled creature change invalidates the old version.
public partial class CharacterSheetRefreshProbe:Godot.Node{
 public override async void _Ready(){int checks=0;
  void Assert(bool condition,string message){if(!condition)throw new InvalidOperationException(message);checks++;GD.Print("[sheet-refresh] PASS "+message);}
  async Task Delay(double seconds)=>await ToSignal(GetTree().CreateTimer(seconds),Godot.SceneTreeTimer.SignalName.Timeout);
  var pair=LoopbackConnection.CreatePair();
  var client=new ClientSession{Connection=pair.Item1};AddChild(client);
  var first=new Godot.Control();var second=new Godot.Control();AddChild(first);AddChild(second);
  // Waits up to 40 × 0.05 = 2 seconds for the first batch of character polls and requires that
  // batch to hold exactly one.
  async Task<JsonElement>PollAsync(){for(int i=0;i<40;i++){await Delay(.05);var polls=PollMessages();
    if(polls.Count!=0){Assert(polls.Count==1,"simultaneous windows send one poll");return polls[0];}}
    throw new InvalidOperationException("visible window did not poll within two seconds");}
  // Drains every pending message and skips anything that is not a character ClientRequest, so a
  // later call only sees polls sent after this one.
  List<JsonElement>PollMessages(){var result=new List<JsonElement>();byte[]raw=default!;while(pair.Item2.TryReceive(out raw)){
    var reader=new MessageReader(raw);if(reader.Type!=MessageType.ClientRequest)continue;
    var request=ClientRequestMessage.Read(reader);if(request.Kind=="character")
     result.Add(JsonSerializer.Deserialize<JsonElement>(request.Json));}return result;}
  void Update(uint subject,string version)=>pair.Item2.Send(new NotifyMessage{Kind="character-sheet",Subject=subject,
    Json=JsonSerializer.Serialize(new{version})}.Write());
  // Control of object 42 is sent first; the update for subject 42 below then matches the
  // controlled creature.
  try{pair.Item2.Send(new ControlObjectMessage{ObjectId=42}.Write());
   CharacterSheetRefresh.Attach(first,client);CharacterSheetRefresh.Attach(second,client);
   var initial=await PollAsync();Assert(initial.GetProperty("version").ValueKind==JsonValueKind.Null,"initial poll has no token");
   Update(42,"first");await Delay(.05);var refreshed=await PollAsync();
   Assert(refreshed.GetProperty("version").GetString()=="first","both windows reuse received sheet version");
   first.Hide();second.Hide();await Delay(.65);Assert(PollMessages().Count==0,"hidden windows send no polls");
   second.Show();var reopened=await PollAsync();Assert(reopened.GetProperty("version").GetString()=="first",
    "reopened window resumes conditional refresh");
   pair.Item2.Send(new ControlObjectMessage{ObjectId=43}.Write());await Delay(.05);
   Assert((await PollAsync()).GetProperty("version").ValueKind==JsonValueKind.Null,
    "controlled creature change invalidates old token");
   // Once control has moved to 43, the update for 42 must be dropped and only 43's version may
   // reach the next poll.
   Update(42,"wrong");Update(43,"second");await Delay(.05);
   Assert((await PollAsync()).GetProperty("version").GetString()=="second","only current creature updates shared token");
   first.QueueFree();second.QueueFree();await Delay(.65);Assert(PollMessages().Count==0,"freed windows stop polling");
   GD.Print($"[sheet-refresh] {checks} checks passed");GetTree().Quit();}
  catch(Exception exception){GD.PrintErr("[sheet-refresh] FAIL "+exception);GetTree().Quit(1);}}
}
