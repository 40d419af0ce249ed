/*
 * Serializable pair of regular and italic TMP_FontAsset references.
 */
using System;
using UnityEngine;

namespace TMPro
{
    [Serializable]
    public struct TMP_FontWeights
    {
        public TMP_FontAsset regularTypeface;
        public TMP_FontAsset italicTypeface;
    }

}
