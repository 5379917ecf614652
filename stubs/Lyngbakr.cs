// Stand-in for the Lyngbakr mod, which the plug-in reaches by reflection only: a body that pieces attach to.
using UnityEngine;

namespace Lyngbakr
{
    public class LyngbakrBody : MonoBehaviour
    {
        /// <summary>Parents the piece to the body and records that in the piece's ZDO.</summary>
        public void AttachObject(GameObject piece)
        {
            piece.transform.SetParent(transform, true);
            piece.GetComponent<ZNetView>()?.GetZDO()?.Set("lyng_attached", 1);
        }
    }
}
