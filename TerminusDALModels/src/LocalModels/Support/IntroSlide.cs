/*
 * Describes one intro slide with a title, header, two description texts, an image name and whether
 * to show a button. Every value is fixed by the constructor, where the button is off unless
 * requested, and the button caption is always "Get Started" whatever the slide.
 */
namespace Terminus.DAL.Models.LocalModels.Support
{
    public class IntroSlide
    {
        public string Title { get; }
        public string Header { get; }
        public string Description { get; }
        public string Description2 { get; }
        public string Image { get; }     // Имя вложенного ресурса

        public bool ShowButton { get; }
        public string ButtonText => "Get Started"; // константный текст

        public IntroSlide(
            string title,
            string header,
            string description,
            string description2,
            string image,
            bool showButton = false)
        {
            Title = title;
            Header = header;
            Description = description;
            Description2 = description2;
            Image = image;
            ShowButton = showButton;
        }
    }
}
