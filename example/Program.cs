// The start: the plug-in loaded as BepInEx loads it, a small world, then every line typed on standard
// input goes to the game's chat, one frame apart.
using System;

GameHost.LoadPlugin();
GameHost.StartGame(isServer: true);
GameHost.Place("portal_wood", 4f, 0f, "home");
GameHost.Place("portal_wood", 30f, 8f, "home");
GameHost.Place("piece_chest_wood", 2f, 2f);
GameHost.Place("piece_chest_wood", 2f, 2f);
GameHost.Frame(0.02f);
Game.instance.ConnectPortals();
Console.WriteLine("输入聊天内容或指令（/revive /cleandup /gc /cleanportal ...），Ctrl+D 退出：");
for (string line; (line = Console.ReadLine()) != null;)
{
    GameHost.Frame(0.02f);
    GameHost.Type(line);
}
