/*
 * Eleven categories numbered zero through ten in order, so reordering changes their values.
 */
using UnityEngine;

public enum TrackerCategory
{
    LICENSE,
    RECORDER,
    INSPECT_APP,
    INSPECTOR,
    VERSION,
    T_AND_C,
    EXCEPTION,
    YELLOWBANNER,
    CLI,
    NUMBER_OF_CONNECTIONS,
    DESKTOP
}
