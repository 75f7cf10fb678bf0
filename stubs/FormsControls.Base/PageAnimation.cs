// Stand-in for FormsControls.Base (not served by the package registry): the page animation types
// the app's pages use. They only describe a transition; a host renderer may read them.
namespace FormsControls.Base
{
    public enum AnimationType
    {
        Empty,
        Slide
    }

    public enum AnimationSubtype
    {
        Default,
        FromLeft,
        FromRight,
        FromTop,
        FromBottom
    }

    /// <summary>Values are milliseconds.</summary>
    public enum AnimationDuration
    {
        Short = 150,
        Normal = 250,
        Long = 400
    }

    public interface IPageAnimation
    {
        AnimationType Type { get; set; }

        AnimationSubtype Subtype { get; set; }

        AnimationDuration Duration { get; set; }
    }

    public interface IAnimationPage
    {
        IPageAnimation PageAnimation { get; }

        void OnAnimationStarted(bool isPopAnimation);

        void OnAnimationFinished(bool isPopAnimation);
    }

    public class EmptyPageAnimation : IPageAnimation
    {
        public AnimationType Type { get; set; } = AnimationType.Empty;

        public AnimationSubtype Subtype { get; set; } = AnimationSubtype.Default;

        public AnimationDuration Duration { get; set; } = AnimationDuration.Short;
    }

    public class SlidePageAnimation : IPageAnimation
    {
        public AnimationType Type { get; set; } = AnimationType.Slide;

        public AnimationSubtype Subtype { get; set; } = AnimationSubtype.FromRight;

        public AnimationDuration Duration { get; set; } = AnimationDuration.Normal;
    }
}
