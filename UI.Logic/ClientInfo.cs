/*
 * Immutable pair of a display size and a scale factor, set once in the constructor and only read
 * afterwards.
 */
using System.Reflection.Metadata;
using System.Windows;


namespace UI.Logic
{
    public struct ClientInfo
    {
        public Size DisplaySize { get; }
        public float Scale { get; }
        #region ctor
        public ClientInfo(Size size, float scale)
        {
            this.DisplaySize = size;
            this.Scale = scale;
        }
        #endregion
    }
}
