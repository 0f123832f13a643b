using System.Numerics;
using System.Security.Cryptography;
using StbImageSharp;

namespace So.Assets.Procedural;
