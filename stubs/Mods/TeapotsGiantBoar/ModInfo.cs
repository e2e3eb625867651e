// Stand-in of the giant boar mod: only its mod id, so that the game reports it as installed.
using Vintagestory.API.Common;

[assembly: ModInfo("Teapot's Giant Boar", "teapotsgiantboar")]
