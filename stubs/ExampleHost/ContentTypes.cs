/*
 * Part of the example host: its own content types, the kinds of pages, blocks and media a site
 * declares.
 */
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.DataAnnotations;
using EPiServer.VisualBuilder;

namespace ExampleHost;

[ContentType]
public class StartPage : PageData
{
    [CultureSpecific]
    public virtual string? Heading { get; set; }

    [CultureSpecific]
    public virtual XhtmlString? MainBody { get; set; }

    public virtual ContentArea? MainContentArea { get; set; }

    public virtual ContentReference? HeroImage { get; set; }

    public virtual string? Video { get; set; }

    public virtual string? VideoTitle { get; set; }

    public virtual PageReference? FeaturedArticle { get; set; }
}

[ContentType]
public class ArticlePage : PageData
{
    [CultureSpecific]
    public virtual string? Heading { get; set; }

    [CultureSpecific]
    public virtual string? Intro { get; set; }

    [CultureSpecific]
    public virtual XhtmlString? MainBody { get; set; }
}

[ContentType]
public class LandingPage : ExperienceData
{
    [CultureSpecific]
    public virtual string? Heading { get; set; }

    public virtual ContentReference? Signup { get; set; }
}

[ContentType]
public class TeaserBlock : BlockData
{
    [CultureSpecific]
    public virtual string? Heading { get; set; }

    [CultureSpecific]
    public virtual string? Text { get; set; }

    public virtual ContentReference? Image { get; set; }
}

[ContentType]
public class CallToActionBlock : BlockData
{
    [CultureSpecific]
    public virtual string? ButtonText { get; set; }

    public virtual string? Url { get; set; }
}

[ContentType]
public class ColumnsSection : SectionData
{
}

[ContentType]
[MediaDescriptor(ExtensionString = "png,jpg,jpeg")]
public class ImageFile : ImageData
{
}

[ContentType]
[MediaDescriptor(ExtensionString = "mp4")]
public class VideoFile : VideoData
{
}
