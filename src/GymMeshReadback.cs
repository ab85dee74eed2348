/*
 * Produces a CPU-readable copy of a mesh, optionally with bone weights for a skinned renderer. A
 * readable source with complete weights is simply cloned; otherwise the raw bytes of each vertex
 * buffer are copied into one array per stream, Attribute decodes single channels from those bytes
 * through Size and ReadNumber, and the index data is rebuilt for each submesh. Skin weights come
 * from the blend streams, from the readable source, or from TransferWeights, which borrows them
 * from a readable fallback body by nearest point. Unrecoverable cases throw
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace CompanyGym;

internal static class GymMeshReadback
{
    internal static Mesh Read( Mesh source, SkinnedMeshRenderer renderer, SkinnedMeshRenderer fallback, Mesh fallbackMesh=null )
    {
        // A readable mesh is cloned as is, unless skinning is requested and its weight array does
        // not cover every vertex.
        if( source.isReadable && ( !renderer || source.boneWeights.Length==source.vertexCount ))
            return UnityEngine.Object.Instantiate(source);

        // Raw bytes of each vertex stream, keyed by stream index, so Attribute can decode any
        // channel after the buffers are disposed.
        var streams=new Dictionary<int,byte[]>();
        for( var i=0;i<source.vertexBufferCount;i++ )using( var buffer=source.GetVertexBuffer(i) )
        {
            var data=new byte[buffer.count*buffer.stride];
            buffer.GetData(data); streams[i]=data;
        }
        // The copy takes absolute indices, so past 65535 vertices it needs 32-bit ones.
        var mesh=new Mesh{name="CompanyGym_Readable_"+source.name, indexFormat=source.vertexCount>65535?IndexFormat.UInt32:source.indexFormat};
        var count=source.vertexCount;
        // Position is the only required channel; normals, tangents, colors and UVs are copied only
        // when the source has them.
        var pos=Attribute(source,streams,VertexAttribute.Position)??throw new InvalidOperationException("Missing position buffer: "+source.name);
        mesh.vertices=pos.Select(p=>new Vector3(p.x,p.y,p.z)).ToArray();
        var normal=Attribute(source,streams,VertexAttribute.Normal);
        if(normal!=null)mesh.normals=normal.Select(p=>new Vector3(p.x,p.y,p.z)).ToArray();
        var tangent=Attribute(source,streams,VertexAttribute.Tangent);
        if(tangent!=null)mesh.tangents=tangent;
        var color=Attribute(source,streams,VertexAttribute.Color);
        if(color!=null)mesh.colors=color.Select(p=>new Color(p.x,p.y,p.z,p.w)).ToArray();
        // Up to eight UV channels; two-component ones are narrowed to Vector2 to keep the source's
        // dimension, and the rest are set as Vector4.
        for(var n=0;n<8;n++)
        {
            var attr=VertexAttribute.TexCoord0+n;
            var uv=Attribute(source,streams,attr); if(uv==null)continue;
            if(source.GetVertexAttributeDimension(attr)==2)mesh.SetUVs(n,uv.Select(p=>new Vector2(p.x,p.y)).ToArray());
            else mesh.SetUVs(n,uv);
        }
        using( var buffer=source.GetIndexBuffer() )
        {
            var data=new byte[buffer.count*buffer.stride];
            buffer.GetData(data);
            mesh.subMeshCount=source.subMeshCount;
            for(var i=0;i<source.subMeshCount;i++)
            {
                var sub=source.GetSubMesh(i);
                var indices=new int[sub.indexCount];
                for(var j=0;j<indices.Length;j++)
                {
                    // Byte offset of the index: for a 16-bit buffer with indexStart 10 and j 3 it
                    // is (10+3)*2=26.
                    var off=(sub.indexStart+j)*(source.indexFormat==IndexFormat.UInt16?2:4);
                    // Adding baseVertex turns submesh-relative indices into absolute ones, which
                    // is why the wider index format may be needed.
                    indices[j]=(int)(source.indexFormat==IndexFormat.UInt16?BitConverter.ToUInt16(data,off):BitConverter.ToUInt32(data,off))+sub.baseVertex;
                }
                // Bounds are not computed per submesh here; they are copied from the source once
                // the mesh is complete.
                mesh.SetIndices(indices,sub.topology,i,false);
            }
        }
        // Without a renderer no bind poses or weights are needed.
        if(!renderer)
        {
            mesh.bounds=source.bounds;
            return mesh;
        }
        mesh.bindposes=source.bindposes;
        var weight=Attribute(source,streams,VertexAttribute.BlendWeight);
        var bone=Attribute(source,streams,VertexAttribute.BlendIndices);
        // Blend streams are preferred, then the readable source array, and only then the transfer
        // from a fallback body; if the transfer throws, the partly built mesh is destroyed before
        // the exception propagates.
        if(weight!=null&&bone!=null)
        {
            var native=new BoneWeight[count];
            for(var i=0;i<count;i++)native[i]=new BoneWeight{boneIndex0=(int)bone[i].x,boneIndex1=(int)bone[i].y,boneIndex2=(int)bone[i].z,boneIndex3=(int)bone[i].w,weight0=weight[i].x,weight1=weight[i].y,weight2=weight[i].z,weight3=weight[i].w};
            mesh.boneWeights=native;
        }
        else if(source.isReadable&&source.boneWeights.Length==count)mesh.boneWeights=source.boneWeights;
        else try{mesh.boneWeights=TransferWeights(mesh.vertices,renderer,fallback,fallbackMesh);}
        catch{UnityEngine.Object.Destroy(mesh);throw;}
        mesh.bounds=source.bounds;
        return mesh;
    }

    /// <summary>
    /// Decodes one channel into a Vector4 per vertex, reading dim components at the stream's stride
    /// and the channel's offset; components beyond dim stay zero, so a three-component position has
    /// w 0. Returns null when the mesh lacks the channel.
    /// </summary>
    private static Vector4[] Attribute( Mesh mesh, Dictionary<int,byte[]> streams, VertexAttribute attr )
    {
        if(!mesh.HasVertexAttribute(attr))return null;
        var stream=mesh.GetVertexAttributeStream(attr);var stride=mesh.GetVertexBufferStride(stream);
        var offset=mesh.GetVertexAttributeOffset(attr);var dim=mesh.GetVertexAttributeDimension(attr);
        var format=mesh.GetVertexAttributeFormat(attr);var size=Size(format);
        var output=new Vector4[mesh.vertexCount];var data=streams[stream];
        for(var i=0;i<output.Length;i++)for(var j=0;j<dim;j++)output[i][j]=ReadNumber(data,i*stride+offset+j*size,format);
        return output;
    }

    /// <summary>
    /// Byte width of one component; every format not listed here is read as one byte.
    /// </summary>
    private static int Size( VertexAttributeFormat f )
    {
        switch(f)
        {
            case VertexAttributeFormat.Float32:case VertexAttributeFormat.UInt32:case VertexAttributeFormat.SInt32:return 4;
            case VertexAttributeFormat.Float16:case VertexAttributeFormat.UNorm16:case VertexAttributeFormat.SNorm16:case VertexAttributeFormat.UInt16:case VertexAttributeFormat.SInt16:return 2;
            default:return 1;
        }
    }

    /// <summary>
    /// Normalized formats are scaled into 0..1 or -1..1 and integer formats return their plain
    /// value. Signed normalized values are clamped because the most negative code goes past -1, for
    /// example SNorm8 -128/127 is about -1.008 and becomes -1.
    /// </summary>
    private static float ReadNumber( byte[] data, int offset, VertexAttributeFormat format ) => format switch
    {
        VertexAttributeFormat.Float32=>BitConverter.ToSingle(data,offset),
        VertexAttributeFormat.Float16=>Mathf.HalfToFloat(BitConverter.ToUInt16(data,offset)),
        VertexAttributeFormat.UNorm8=>data[offset]/255f,
        VertexAttributeFormat.SNorm8=>Math.Max(-1f,(sbyte)data[offset]/127f),
        VertexAttributeFormat.UNorm16=>BitConverter.ToUInt16(data,offset)/65535f,
        VertexAttributeFormat.SNorm16=>Math.Max(-1f,BitConverter.ToInt16(data,offset)/32767f),
        VertexAttributeFormat.UInt8=>data[offset],VertexAttributeFormat.SInt8=>(sbyte)data[offset],
        VertexAttributeFormat.UInt16=>BitConverter.ToUInt16(data,offset),VertexAttributeFormat.SInt16=>BitConverter.ToInt16(data,offset),
        VertexAttributeFormat.UInt32=>BitConverter.ToUInt32(data,offset),VertexAttributeFormat.SInt32=>BitConverter.ToInt32(data,offset),
        _=>throw new InvalidOperationException("Unsupported mesh attribute format: "+format)
    };

    /// <summary>
    /// Each native vertex is moved into the target mesh's space through its dominant bone and given
    /// weights remapped to target bones by name; each point then takes the weights of its nearest
    /// such vertex. The cost grows with points times native vertices.
    /// </summary>
    private static BoneWeight[] TransferWeights( Vector3[] points, SkinnedMeshRenderer target, SkinnedMeshRenderer fallback, Mesh nativeSource )
    {
        // An explicit native mesh wins over the fallback renderer's mesh, but the fallback is
        // still required for its bone list.
        var body=nativeSource?nativeSource:fallback?fallback.sharedMesh:null;
        if(!fallback||!body||!body.isReadable)throw new InvalidOperationException("Missing readable native body for skin weight transfer.");
        var nativePoints=body.vertices;var nativeWeights=body.boneWeights;var nativeBind=body.bindposes;
        var meshBind=target.sharedMesh.bindposes;var bones=target.bones;var nativeBones=fallback.bones;
        var names=new Dictionary<string,int>();
        // Target bone index by name; null bones are skipped and, for duplicate names, the last
        // index wins.
        for(var i=0;i<bones.Length;i++)if(bones[i])names[bones[i].name]=i;
        var sourcePoints=new List<Vector3>();var sourceWeights=new List<BoneWeight>();var indices=new int[4];var weights=new float[4];
        for(var vertex=0;vertex<nativePoints.Length&&vertex<nativeWeights.Length;vertex++)
        {
            var w=nativeWeights[vertex];indices[0]=w.boneIndex0;indices[1]=w.boneIndex1;indices[2]=w.boneIndex2;indices[3]=w.boneIndex3;
            weights[0]=w.weight0;weights[1]=w.weight1;weights[2]=w.weight2;weights[3]=w.weight3;
            // Dominant influence; ties keep the lower slot.
            var primary=0;for(var i=1;i<4;i++)if(weights[i]>weights[primary])primary=i;
            var bone=indices[primary];
            // Native vertices whose dominant bone has no named counterpart with a bind pose in the
            // target are left out of the sample set.
            if(bone<0||bone>=nativeBind.Length||bone>=nativeBones.Length||!nativeBones[bone]||!names.TryGetValue(nativeBones[bone].name,out var targetBone)||targetBone>=meshBind.Length)continue;
            // The native bind pose takes the vertex into that bone's space, and the inverse target
            // bind pose brings it into the target mesh's space, where it can be compared with
            // points.
            sourcePoints.Add(meshBind[targetBone].inverse.MultiplyPoint3x4(nativeBind[bone].MultiplyPoint3x4(nativePoints[vertex])));
            var total=0f;
            for(var i=0;i<4;i++)
            {
                if(indices[i]<0||indices[i]>=nativeBones.Length||!nativeBones[indices[i]]||!names.TryGetValue(nativeBones[indices[i]].name,out var mapped)||mapped>=meshBind.Length)
                {
                    // Unmapped influences are zeroed so they add nothing to the total.
                    indices[i]=0;weights[i]=0;
                }
                else indices[i]=mapped;
                total+=weights[i];
            }
            // If every influence was dropped, the vertex is bound fully to the dominant bone's
            // target index.
            if(total<0.0001f){indices[0]=targetBone;weights[0]=total=1;}
            // Remaining weights are renormalized: 0.6 and 0.2 become 0.75 and 0.25.
            sourceWeights.Add(new BoneWeight{boneIndex0=indices[0],boneIndex1=indices[1],boneIndex2=indices[2],boneIndex3=indices[3],weight0=weights[0]/total,weight1=weights[1]/total,weight2=weights[2]/total,weight3=weights[3]/total});
        }
        if(sourcePoints.Count==0)throw new InvalidOperationException("No matching native bones for skin transfer.");
        var output=new BoneWeight[points.Length];
        for(var v=0;v<points.Length;v++)
        {
            // Nearest sample by squared distance; ties keep the earliest sample.
            var best=float.PositiveInfinity;var bestIndex=0;
            for(var i=0;i<sourcePoints.Count;i++)
            {
                var d=(points[v]-sourcePoints[i]).sqrMagnitude;
                if(d<best){best=d;bestIndex=i;}
            }
            output[v]=sourceWeights[bestIndex];
        }
        return output;
    }
}
