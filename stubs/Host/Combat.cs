// Stand-in for the host game's attacks, characters, AI, saddle and the rest of its creature code:
// the members src/ calls. Each method that a Harmony patch in src/ targets is a real, non-inlined method.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public string m_attackAnimation = "";
}
