using System.Numerics;
using So.Assets;

namespace So.Assets.Procedural;
