using UnityEngine;

//Being a proxy means that when this snappable calls the blox.SnapTo, its "proxy" will be called instead
public class BloxSnapProxy : BloxSnappable
{

}
