/*
 * Builds a Xamarin.Forms ResourceDictionary of styles and scale factors, sized from the IDevice
 * service's density, width and height values. GetResource first fills one dictionary with
 * font-family and text-colour Label styles. It then builds a second dictionary whose Label styles
 * take those as BasedOn parents and add sizes, and it also puts the button, entry, editor, image
 * and scale entries there. The variables generalResource and merged0Resource refer to that same
 * second object, and only it is returned, so the colour styles are reached as BasedOn parents and
 * not by key.
 */
using BraroNo.DependencyServices;
using Refractored.Xam.Settings;
using Xamarin.Forms;
using Newtonsoft.Json;

namespace BraroNo.Models
{
    public static class BaseResource
    {
        /// <summary>
        /// Cache for ResourceDict; it is null until the first get, and after that the same
        /// dictionary is returned for the rest of the process.
        /// </summary>
        private static ResourceDictionary _resourceDict;

        public static ResourceDictionary ResourceDict
        {
            // Calls GetResource only while the cache is null, so the device metrics are read once;
            // calling GetResource directly builds a fresh dictionary and queries the device
            // service again each time.
            get
            {
                if (_resourceDict == null)
                {
                    _resourceDict = GetResource();
                }
                return _resourceDict;
            }
        }

        public static ResourceDictionary GetResource()
        {
            // This one density value is added to the font sizes below and also multiplied into the
            // padding scales, so it changes both text size and spacing.
            var displayScale = DependencyService.Get<IDevice>().GetDensity();

            //主色调背景
            var mainColor = Color.FromHex("35dadb");

            //主色调文字
            var mainColorText = Color.FromHex("35dadb");

            var minorColorText = Color.FromHex("#fff");

            // Width and height in dp are measured against a 1080 by 1920 reference layout: the
            // sizes below are written in reference pixels and scaled by densityWidth / 1080.
            int densityWidth = DependencyService.Get<IDevice>().GetWidthDp();
            int densityHeight = DependencyService.Get<IDevice>().GetHeightDp();

            // This is floating-point division because 48.0 is a double. Example: densityWidth 360
            // and displayScale 3 give 48 × 360 / 1080 = 16, plus 3, which is 19.
            double normalTextSize = 48.0 * densityWidth / 1080 + displayScale;

            //toolBar图标
            double toolBarIconSize = 45.0 * densityWidth / 1080 + displayScale;

          
            // Only half of the density value is added here, so the same inputs give 14 + 1.5 =
            // 15.5.
            double hugeTextSize = 42.0 * densityWidth / 1080 + displayScale * 0.5;
            
            // A quarter of the density value is added here, so the same inputs give 12 + 0.75 =
            // 12.75.
            double normalTextSize2 = 36.0 * densityWidth / 1080 + displayScale * 0.25;

            ///////////////////////////////////////////////////////////////////////////////////////
            var mainResource = new ResourceDictionary();


            // Label styles below are based on this one through its key, so the strings must stay
            // in sync.
            mainResource.Add("BaseFontFamily", new Style(typeof(Label))
            {
                Setters =
                {
                    new Setter {Property = Label.FontFamilyProperty, Value = "Droid Sans Fallback"},
                }
            });

            // Each text-colour style gets the font family through BasedOn, which reads the entry
            // already added, so BaseFontFamily has to be added before these.
            mainResource.Add("MainColorText", new Style(typeof(Label))
            {
                BasedOn = (Style)mainResource["BaseFontFamily"],
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = mainColorText},
                }
            });

            mainResource.Add("MinorColorText", new Style(typeof(Label))
            {
                BasedOn = (Style)mainResource["BaseFontFamily"],
                Setters =
                {
                   new Setter { Property = Label.TextColorProperty, Value = minorColorText},
                }
            });

            mainResource.Add("GrayText", new Style(typeof(Label))
            {
                BasedOn = (Style)mainResource["BaseFontFamily"],
                Setters =
                {
                   new Setter { Property = Label.TextColorProperty, Value = Color.FromHex("#666")},
                }
            });


            // baseResource is only another name for mainResource; the BasedOn lookups below read
            // from it, while the new entries go into a separate dictionary.
            var baseResource = mainResource;
            ////////////
            var subMenuResource = new ResourceDictionary();
            // This is a VisualElement style, so any view type can take it; it sets only the
            // background to the main colour.
            subMenuResource.Add("MainColorBackground", new Style(typeof(VisualElement))
            {

                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = mainColor}
                }
            });

            // The bar title styles use the #fff text style as parent and add size and weight,
            // using normalTextSize and toolBarIconSize from above.
            subMenuResource.Add("ActionBarTitleStyle", new Style(typeof(Label))
            {
                BasedOn = (Style)baseResource["MinorColorText"],
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = normalTextSize },
                    new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold },
                }
            });

            subMenuResource.Add("ToolBarTitleStyle", new Style(typeof(Label))
            {
                BasedOn = (Style)baseResource["MinorColorText"],
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = toolBarIconSize },
                    new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.None },
                }
            });



            ///////////////////////////////////////////////////////////////////////////////////////
            var generalResource = subMenuResource;

            // TitleStyle and InvertTitleStyle have the same size and differ only in their parent
            // colour style, MainColorText or MinorColorText. The body and small text pairs below
            // follow the same pattern, with GrayText as the parent of the non-inverted one.
            generalResource.Add("TitleStyle", new Style(typeof(Label))
            {
                BasedOn = (Style)baseResource["MainColorText"],
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = toolBarIconSize},
                }
            });

            generalResource.Add("InvertTitleStyle", new Style(typeof(Label))
            {
                BasedOn = (Style)baseResource["MinorColorText"],
                Setters =
                    {
                        new Setter { Property = Label.FontSizeProperty, Value = toolBarIconSize},
                    }
            });
           


            generalResource.Add("BodyTextStyle", new Style(typeof(Label))
            {
                BasedOn = (Style)baseResource["GrayText"],
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = hugeTextSize },
                }
            });

            generalResource.Add("InvertBodyTextStyle", new Style(typeof(Label))
            {
                BasedOn = (Style)baseResource["MinorColorText"],
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = hugeTextSize },
                }
            });
            

            generalResource.Add("SmallTextStyle", new Style(typeof(Label))
            {
                BasedOn = (Style)baseResource["GrayText"],
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = normalTextSize2}
                }
            });

            generalResource.Add("InvertSmallTextStyle", new Style(typeof(Label))
            {
                BasedOn = (Style)baseResource["MinorColorText"],
                Setters =
                {
                    new Setter { Property = Label.FontSizeProperty, Value = normalTextSize2}
                }
            });
            

            // Button styles have no BasedOn parent because the shared parents target Label, so the
            // font family is set here directly with the same string.
            generalResource.Add("InvertSmallTextBtnStyle", new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Transparent},
                    new Setter { Property = Button.FontSizeProperty, Value = normalTextSize2},
                    new Setter { Property = Button.FontFamilyProperty, Value = "Droid Sans Fallback"},
                    new Setter { Property = Button.TextColorProperty, Value = minorColorText},
                }
            });

            generalResource.Add("CustomButtonStyle", new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = mainColor},
                    new Setter { Property = Button.FontSizeProperty, Value = hugeTextSize},
                    new Setter { Property = Button.FontFamilyProperty, Value = "Droid Sans Fallback"},
                }
            });


            // #666666 is the long form of the same grey as GrayText's #666.
            generalResource.Add("EntryStyle", new Style(typeof(Entry))
            {
                Setters =
                        {
                            new Setter { Property = Entry.TextColorProperty, Value = Color.FromHex("#666666")},
                        }
            });

            // This style targets the custom editor type and sets that type's own TextSizeProperty.
            generalResource.Add("EditorStyle", new Style(typeof(BraroNo.Component.CustomEditor))
            {
                Setters =
                        {
                            new Setter { Property = BraroNo.Component.CustomEditor.TextSizeProperty, Value = hugeTextSize},
                        }
            });

            // This entry stores an ImageSource, not a Style; casting null picks the FromResource
            // overload that takes an Assembly rather than the one that takes a Type.
            generalResource.Add("DefaultNarratorImage", 
                ImageSource.FromResource("BraroNo.Images.DefaultNarrator.png", (System.Reflection.Assembly)null));

            ///////////////////////////////////////////////////////////////////////////////////////
            var merged0Resource = generalResource;

            ////////////////////////////////////
            merged0Resource.Add("ContentScaleX", (double)(densityWidth / 1080.0));
            // ContentScaleX and ContentScaleY are the ratio of the device's dp size to the 1080 ×
            // 1920 reference; a width of 360 dp gives 0.333.
            merged0Resource.Add("ContentScaleY", (double)(densityHeight / 1920.0));

            // Each padding scale is the content scale times displayScale divided by 3, since 3240
            // and 5760 are 1080 × 3 and 1920 × 3; for example, 360 × 3 / 3240 = 0.333.
            merged0Resource.Add("PaddingScaleX", (double)(densityWidth * displayScale / 3240.0));
            merged0Resource.Add("PaddingScaleY", (double)(densityHeight * displayScale / 5760.0));

            // The object returned is the second dictionary, under its last alias.
            return merged0Resource;
        }
    }
}
