/*
 * Records for a label's millimetre dimensions, its elements and a clip rectangle.
 */
namespace IxnoLia.PrintService;

public sealed record LabelClip(decimal XMm, decimal YMm, decimal WidthMm, decimal HeightMm);

public sealed record LabelPlan(
    decimal WidthMm,
    decimal HeightMm,
    IReadOnlyList<LabelPlanElement> Elements);
