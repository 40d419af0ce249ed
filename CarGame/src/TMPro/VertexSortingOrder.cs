/*
 * Three sorting orders with explicit values: Normal is 0, Reverse is 1 and Depth is 2.
 */
namespace TMPro
{
    public enum VertexSortingOrder { Normal = 0, Reverse = 1, Depth = 2}
}
