/*
 * Theme whose Name is a string looked up by a fixed numeric id.
 */
using torvizo_player.Themes;

public sealed class DefaultTheme:Theme{
    public DefaultTheme(){Name=StringResolver.ResolveString(-521600957);}
    public static DefaultTheme Create()=>new DefaultTheme();
}
