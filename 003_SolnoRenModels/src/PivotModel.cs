/*
 * Holds the image source string used for a pivot title.
 */
namespace SolnoRen.Models
{
    public class PivotModel
    {
        public string TitleImageSource { get; set; }
    }
}
