/*
 * Abstract base class whose only state is a settable Name string.
 */
namespace torvizo_player.Themes{
    public abstract class Theme{
        /// <summary>
        /// Has no initializer, so it is null until assigned.
        /// </summary>
        public string Name{get;set;}
    }
}
