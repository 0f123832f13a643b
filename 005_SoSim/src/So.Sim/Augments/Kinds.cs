using System.Text.Json;
using System.Xml.Schema;
using So.Catalog;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace So.Sim.Augments;

/// <summary>What an augment is: a lattice Development node (Integration, Deep Recall)
/// or an Implant (interfaces and translator forms).</summary>
public enum AugmentKind : byte { Development, Implant }

/// <summary>Why an augment cannot be installed.</summary>
public enum AugmentRefusal : byte { None, Unknown, NeedsSkill, SlotsFull, AlreadyInstalled, Foreign }
