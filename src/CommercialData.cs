/*
 * Title and length of one commercial, passed to AddCommercial.
 */
using System;

namespace Jukebox
{
    public struct CommercialData
    {
        public string Title;
        public TimeSpan Duration;
    }
}
