/*
 * Maps handout print layouts of one to four slides to the integers one through four.
 */
namespace AddInCoreAPI
{
    public enum PrintOutputType
    {
        ppPrintOutputOneSlideHandouts = 1,
        ppPrintOutputTwoSlideHandouts = 2,
        ppPrintOutputThreeSlideHandouts = 3,
        ppPrintOutputFourSlideHandouts = 4
    }

}
