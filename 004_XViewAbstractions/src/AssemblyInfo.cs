using System.Runtime.CompilerServices;

// Core builds PageBytes and PixelBuffer through their internal constructors.
[assembly: InternalsVisibleTo("XView.Core")]
