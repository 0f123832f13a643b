using System.Numerics;

namespace So.Assets.Procedural;
